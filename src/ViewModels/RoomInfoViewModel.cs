/*
 * Exposes a LiveRoomInfo to data binding. Title, BroadcastMode and HeadImage read and write
 * straight through to the wrapped object, and they raise a change notice only when the new value
 * differs. LiveId is read-only. Clone takes another view model's room object and room type, then
 * raises notices so that bound views refresh.
 */
using Talvomex.Infrastructure.Common;
using Talvomex.Modules.User;

namespace Talvomex.ViewModels
{
    public class RoomInfoViewModel : ViewModelBase
    {
        public RoomInfoViewModel(LiveRoomInfo roomInfo)
        {
            this.LiveRoomInfo = roomInfo;
        }

        public LiveRoomInfo LiveRoomInfo { get; set; }

        public RoomType RoomType { get; set; }

        public void Clone(RoomInfoViewModel roomInfoViewModel)
        {

            this.LiveRoomInfo = roomInfoViewModel.LiveRoomInfo;
            this.RoomType = roomInfoViewModel.RoomType;

            // Only these three names are raised, so bindings on LiveId or RoomType are not told
            // that the room changed.
            this.OnPropertyChanged("Title");
            this.OnPropertyChanged("HeadImage");
            this.OnPropertyChanged("BroadcastMode");
        }

        public string Title
        {
            get { return this.LiveRoomInfo.Title; }
            set
            {
                // Comparing first avoids sending a notification when the same title is assigned
                // again.
                if (this.LiveRoomInfo.Title != value)
                {
                    this.LiveRoomInfo.Title = value;
                    this.OnPropertyChanged("Title");
                }
            }
        }

        public int LiveId
        {
            get { return this.LiveRoomInfo.LiveId; }   
        }

        public int BroadcastMode
        {
            // Backed by the wrapped object's lowercase mode member, while notifications use the
            // name BroadcastMode.
            get { return this.LiveRoomInfo.mode; }
            set
            {
                if (this.LiveRoomInfo.mode != value)
                {
                    this.LiveRoomInfo.mode = value;
                    this.OnPropertyChanged("BroadcastMode");
                }
            }
        }

        public string HeadImage
        {
            get
            {
                return this.LiveRoomInfo.HeadImage;
            }
            set
            {
                if (this.LiveRoomInfo.HeadImage != value)
                {
                    this.LiveRoomInfo.HeadImage = value;
                    this.OnPropertyChanged("HeadImage");
                }
            }
        }
    }
}
