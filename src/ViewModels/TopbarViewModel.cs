using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Message;
using Talvomex.Modules.User;

namespace Talvomex.ViewModels
{
    /// <summary>
    /// The top bar: the user's rooms (their own first, then those they lecture in), the selected
    /// room, pending invitations, unread messages and the user's name and head image.
    /// </summary>
    public class TopbarViewModel : ViewModelBase
    {
        private RoomInfoViewModel selectedItem;
        private int newInviteAmount;
        private int unreadMessageAmount;

        public TopbarViewModel()
        {
            RoomInfoList = new ObservableCollection<RoomInfoViewModel>();
            InviteMeRoomList = new ObservableCollection<InviteMeRoomInfo>();
            try
            {
                RoomInfoList.Add(new RoomInfoViewModel(BroadcastRoomApi.GetMyRoom()) { RoomType = RoomType.我的直播间 });
                foreach (LiveRoomInfo room in BroadcastRoomApi.GetInvitedRooms())
                {
                    RoomInfoList.Add(new RoomInfoViewModel(room) { RoomType = RoomType.邀请我的直播间 });
                }
                foreach (InviteMeRoomInfo invite in BroadcastRoomApi.GetInvitations())
                {
                    InviteMeRoomList.Add(invite);
                }
                newInviteAmount = InviteMeRoomList.Count;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("获取直播间列表出现错误：" + ex.Message);
            }
            selectedItem = RoomInfoList.FirstOrDefault();
            unreadMessageAmount = MessageRepesitory.GetInstance.UnreadAmount;
        }

        /// <summary>
        /// Raised with the room's info when the selected room changes.
        /// </summary>
        public event EventHandler<LiveRoomInfoEventArgs> RoomMessageEventHandler;

        public ObservableCollection<RoomInfoViewModel> RoomInfoList { get; private set; }

        /// <summary>
        /// The one selected room (ShellViewModel.SelectedItem reads and writes it). A room that
        /// leaves the list gives way to the first, the user's own.
        /// </summary>
        public RoomInfoViewModel SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value ?? RoomInfoList.FirstOrDefault();
                OnPropertyChanged("SelectedItem");
                var handler = RoomMessageEventHandler;
                if (handler != null && selectedItem != null)
                {
                    handler(this, new LiveRoomInfoEventArgs(selectedItem.LiveRoomInfo));
                }
            }
        }

        public ObservableCollection<InviteMeRoomInfo> InviteMeRoomList { get; private set; }

        public int NewInviteAmount
        {
            get { return newInviteAmount; }
            set
            {
                newInviteAmount = value;
                OnPropertyChanged("NewInviteAmount");
            }
        }

        public int UnreadMessageAmount
        {
            get { return unreadMessageAmount; }
        }

        public string NickName
        {
            get { return AuthenticationUser.GetInstance.User != null ? AuthenticationUser.GetInstance.User.NickName : string.Empty; }
        }

        public BitmapImage HeadImage
        {
            get { return AuthenticationUser.GetInstance.User != null ? CommonFuntions.GetHeadImageByHttp(AuthenticationUser.GetInstance.User.HeadImg) : null; }
        }

        public void OnReceiveMessage(object sender, GenericEventArgs<int> e)
        {
            unreadMessageAmount = e.Data;
            OnPropertyChanged("UnreadMessageAmount");
        }

        /// <summary>
        /// Shows the user's name and head image again after the profile changed.
        /// </summary>
        public void UpdateUserInfo()
        {
            OnPropertyChanged("NickName");
            OnPropertyChanged("HeadImage");
        }
    }
}
