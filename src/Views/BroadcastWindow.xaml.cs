/*
 * Hosts one broadcast room. On load it subscribes the sidebar, broadcast control, room view and
 * K-line to events on RequestData.GetInstance, fills them from RoomInfoManager and requests the
 * default stock's K-line. On unload it removes those subscriptions. RoomInfoManager must be set
 * before load for ResetRoomInfo to do anything then, and ResetRoomInfo can be called again later
 * to show another room. The stock code and period persist between requests, so each request
 * repeats the last choice unless a new one is given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.GlobalCache;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.ChatRoom;
using Talvomex.Modules.KLine;
using Talvomex.Modules.User;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// The text room, twin of HDBroadcastWindow: audience and chat beside the room's K-line,
    /// screen capture and audio broadcast.
    /// </summary>
    public partial class BroadcastWindow : UserControl
    {
        /// <summary>
        /// Taken from the Sidebar's DataContext in AttachEvent. It is null when that context is
        /// another type, and then the audience list is skipped everywhere.
        /// </summary>
        private SidebarInfoViewModel sidebarInfoViewModel;
        /// <summary>
        /// The last requested stock code; null until a request arrives with a non-empty code.
        /// </summary>
        private string stockCode;
        /// <summary>
        /// The last requested period, day K until another is chosen.
        /// </summary>
        private KLinePeriod kLinePeriod = KLinePeriod.DayK;

        public BroadcastWindow()
        {
            InitializeComponent();
        }

        public BroadcastControl BroadcastControlWindow
        {
            get { return this.BroadcastRoomInfo.BroadcastControl; }
        }

        public KLine KLineWindow
        {
            get { return this.BroadcastRoomInfo.KLine; }
        }

        /// <summary>
        /// The room whose data ResetRoomInfo shows. While it is null, ResetRoomInfo does nothing.
        /// </summary>
        public RoomManager RoomInfoManager { get; set; }

        /// <summary>
        /// AttachEvent runs first: it assigns sidebarInfoViewModel, which ResetRoomInfo reads.
        /// </summary>
        private void BroadcastWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            this.AttachEvent();
            this.ResetRoomInfo();
            // A period of 0 keeps kLinePeriod, so the first request is for the default kind code
            // in day K.
            this.OnNoticeStock(this, new GenericEventArgs<string, KLinePeriod>(StockKindInfo.GetDefaultKindCode(), 0));
            // Closes the waiting window that was opened before entering the room.
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, string.Empty));
        }

        /// <summary>
        /// Each subscription here is removed in BroadcastWindow_OnUnloaded.
        /// </summary>
        private void AttachEvent()
        {
            // Handlers added to RequestData.GetInstance stay attached until removed, so each one
            // must be removed on unload to stop calls into this window after it leaves.
            this.BroadcastControlWindow.ManageBroadcastStateHandler += this.BroadcastRoomInfo.OnManageBroadcastState;

            this.sidebarInfoViewModel = this.Sidebar.DataContext as SidebarInfoViewModel;
            if (this.sidebarInfoViewModel != null)
            {
                RequestData.GetInstance.RoomUserChangedHandler += this.sidebarInfoViewModel.UpdateUserList;
                RequestData.GetInstance.RaiseKickPlayerHandler += this.sidebarInfoViewModel.OnKickPlayerDataReaded;
            }
            RequestData.GetInstance.PlayControlHandler += this.BroadcastControlWindow.OnPlayControl;

            // The praise handler is attached only when the control's DataContext is a
            // BroadcastControlViewModel, and unload checks the same condition.
            var broadcastControlViewModel = this.BroadcastControlWindow.DataContext as BroadcastControlViewModel;
            if (broadcastControlViewModel != null)
            {
                RequestData.GetInstance.RaisePraiseHandler += broadcastControlViewModel.OnRaisePraise;
            }
            RequestData.GetInstance.BroadcastRoomTimeInfoDataReaded += this.BroadcastControlWindow.SetPlayTime;
            RequestData.GetInstance.BroadcastTypeDataReaded += this.BroadcastRoomInfo.SwithDisplayType;
            RequestData.GetInstance.CaptureScreenDataReaded += this.BroadcastRoomInfo.ShowCaptureImage;

            // The room's K-line, wired as MarketWindow wires its own.
            this.KLineWindow.NoticeStock += this.OnNoticeStock;
            RequestData.GetInstance.RealtimeKLineDataReaded += this.KLineWindow.DrawRealtimeKLine;
            RequestData.GetInstance.KLineDataReaded += this.OnDrawKLine;
        }

        /// <summary>
        /// Via RoomInfoManager, resets the room's audience, chat, broadcast state and view.
        /// </summary>
        public void ResetRoomInfo()
        {
            // Without a room manager nothing is cleared either, so the views keep what they
            // already show.
            if (this.RoomInfoManager == null)
            {
                return;
            }

            if (this.sidebarInfoViewModel != null)
            {
                // The lists are cleared before refilling, so switching rooms does not mix two
                // rooms' audiences.
                this.sidebarInfoViewModel.Items.Clear();
                this.sidebarInfoViewModel.AudienceCount = 0;
                // A list not yet arrived comes with UpdateUserListHandler.
                if (this.RoomInfoManager.Users == null || this.RoomInfoManager.Users.count == 0)
                {
                    // Removing before adding keeps a single subscription even if ResetRoomInfo
                    // runs several times.
                    RequestData.GetInstance.UpdateUserListHandler -= this.sidebarInfoViewModel.UpdateUserList;
                    RequestData.GetInstance.UpdateUserListHandler += this.sidebarInfoViewModel.UpdateUserList;
                }
                else
                {
                    // A cached list is applied at once through the same handler the live event
                    // uses.
                    this.sidebarInfoViewModel.UpdateUserList(this, new UserDataListEventArgs(this.RoomInfoManager.Users));
                }
            }

            var chatRoomViewModel = this.Sidebar.ChatRoom.DataContext as ChatRoomViewModel;
            if (chatRoomViewModel != null)
            {
                chatRoomViewModel.ChatMessages.Clear();
                // Unlike the user list, an empty but non-null chat list is used as it is, and no
                // handler is attached.
                if (this.RoomInfoManager.ChatList == null)
                {
                    RequestData.GetInstance.ReceivedRoomChatListHandler -= chatRoomViewModel.OnGetChatList;
                    RequestData.GetInstance.ReceivedRoomChatListHandler += chatRoomViewModel.OnGetChatList;
                }
                else
                {
                    chatRoomViewModel.AddChatsToCommonRoom(this.RoomInfoManager.ChatList);
                }
            }
            this.BroadcastControlWindow.InitRoomStatus(this.RoomInfoManager.RoomInfo);
            this.BroadcastRoomInfo.Init(this.RoomInfoManager);
        }

        /// <summary>
        /// An empty code or a zero period keeps the current one; asks for 500 bars ending now.
        /// </summary>
        private void OnNoticeStock(object sender, GenericEventArgs<string, KLinePeriod> e)
        {
            if (!string.IsNullOrEmpty(e.Data1))
            {
                this.stockCode = e.Data1;
            }
            if (e.Data2 != 0)
            {
                this.kLinePeriod = e.Data2;
            }
            // For example, a new period with an empty code keeps stockCode, stores the new period
            // and requests 500 bars of it ending now.
            RequestData.GetInstance.RequestKLine(this.kLinePeriod, this.stockCode, DateTime.Now, 500);
        }

        private void OnDrawKLine(object sender, KLineDataEventArgs e)
        {
            // Every KLineDataReaded event is drawn here, whatever stock or period it answers.
            this.KLineWindow.DrawKLine(e.Data);
        }

        private void BroadcastWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.BroadcastControlWindow.ManageBroadcastStateHandler -= this.BroadcastRoomInfo.OnManageBroadcastState;
            if (this.sidebarInfoViewModel != null)
            {
                RequestData.GetInstance.RoomUserChangedHandler -= this.sidebarInfoViewModel.UpdateUserList;
                RequestData.GetInstance.RaiseKickPlayerHandler -= this.sidebarInfoViewModel.OnKickPlayerDataReaded;
                // UpdateUserListHandler may have been attached by ResetRoomInfo. Removing a
                // handler that is not attached does nothing.
                RequestData.GetInstance.UpdateUserListHandler -= this.sidebarInfoViewModel.UpdateUserList;
            }
            RequestData.GetInstance.PlayControlHandler -= this.BroadcastControlWindow.OnPlayControl;

            var broadcastControlViewModel = this.BroadcastControlWindow.DataContext as BroadcastControlViewModel;
            if (broadcastControlViewModel != null)
            {
                RequestData.GetInstance.RaisePraiseHandler -= broadcastControlViewModel.OnRaisePraise;
            }
            RequestData.GetInstance.BroadcastRoomTimeInfoDataReaded -= this.BroadcastControlWindow.SetPlayTime;
            RequestData.GetInstance.BroadcastTypeDataReaded -= this.BroadcastRoomInfo.SwithDisplayType;
            RequestData.GetInstance.CaptureScreenDataReaded -= this.BroadcastRoomInfo.ShowCaptureImage;

            this.KLineWindow.NoticeStock -= this.OnNoticeStock;
            RequestData.GetInstance.RealtimeKLineDataReaded -= this.KLineWindow.DrawRealtimeKLine;
            RequestData.GetInstance.KLineDataReaded -= this.OnDrawKLine;

            // The audio frame handler is detached too, so no audio frames reach the broadcast
            // control after unload.
            AudioSoundCapture.GetInstance.NewAudioFrameHandler -= this.BroadcastControlWindow.GetInstance_NewFrame;
        }
    }
}
