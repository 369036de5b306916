/*
 * Hosts a broadcast room view. On Loaded it subscribes the control, sidebar and chat view models
 * to events raised by the RequestData singleton, fills them from RoomInfoManager, and starts two
 * thread-pool timers: one sends heartbeat requests and one checks for replies. ReceiveHeartbeat
 * only raises a flag, which CheckHeartbeat reads and clears once a second. After repeated silent
 * periods it sends faster and then asks the connection manager to reconnect. On Unloaded it
 * removes the Loaded subscriptions and RoomInfoManager's handlers, stops audio in some states, and
 * disposes the timers so a later Loaded can create new ones.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.ChatRoom;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.Modules.KLine;
using Talvomex.ViewModels;
using System.Threading;

#endregion

namespace Talvomex.Views
{
    /// <summary>
    /// Pairs an image file path with an optional tooltip, which stays null when the second
    /// constructor argument is omitted.
    /// </summary>
    public class LocalImage
    {
        public string FilePath { get; set; }
        public string ToolTip { get; set; }

        public LocalImage(string filePath, string toolTip = null)
        {
            this.FilePath = filePath;
            this.ToolTip = toolTip;
        }
    }

    /// <summary>
    /// HDBroadcastWindow.xaml 的交互逻辑
    /// </summary>
    public partial class HDBroadcastWindow : UserControl
    {
        /// <summary>
        /// Number of consecutive heartbeat timeouts allowed; the third one triggers a reconnect,
        /// about 3 × 15 = 45 seconds after the last heartbeat.
        /// </summary>
        private const int Retries = 3;
        /// <summary>
        /// Counted in check-timer ticks, so with the 1000 ms period it means 15 seconds without a
        /// heartbeat.
        /// </summary>
        private const int NotReceiveHeartbeatTimeout = 15; 
        /// <summary>
        /// Normal send period in milliseconds; the first request goes out 5000 ms after the timer
        /// is created.
        /// </summary>
        private const int SendHeartbeatInterval = 60000;

        private Timer checkHeartbeatTimer = null;
        /// <summary>
        /// Timeouts seen since the last heartbeat; any nonzero value means the send timer is in its
        /// fast 3-second mode.
        /// </summary>
        private int currentRetry = 0;
        /// <summary>
        /// Check-timer ticks since the last heartbeat was seen.
        /// </summary>
        private int currentTime = 0;
        // 服务器是否在线（已连接）
        private bool isServerLive = false;
        private bool isFirstLoad = false;      
        private Timer sendHeartbeatTimer = null;
        /// <summary>
        /// Taken from Sidebar.DataContext in AttachEvent; if the cast fails it stays null and every
        /// user-list step is skipped.
        /// </summary>
        private SidebarInfoViewModel sidebarInfoViewModel;


        public HDBroadcastWindow()
        {
            InitializeComponent();
        }

        public HdBroadcastControl HdBroadcastControlWindow
        {
            get
            {
                return this.HdBroadcastRoomInfo.HdBroadcastControl;
            }
        }

        /// <summary>
        /// Set from outside before Loaded. While it is null, ResetRoomInfo does nothing and
        /// Unloaded skips removing its handlers.
        /// </summary>
        public RoomManager RoomInfoManager { get; set; }

        /// <summary>
        /// Each timer is created only when its field is null, so a second Loaded does not start
        /// duplicate timers. Unloaded nulls the fields so the next Loaded creates new ones.
        /// </summary>
        private void HeartbeatTest()
        {
            if (this.sendHeartbeatTimer == null)
            {
                this.sendHeartbeatTimer = new Timer(RequestData.GetInstance.RequestHeartbeatTest, new object(), 5000, SendHeartbeatInterval);
            }
            if (this.checkHeartbeatTimer == null)
            {
                this.checkHeartbeatTimer = new Timer(this.CheckHeartbeat, new object(), 1000, 1000);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once a second. currentTime counts ticks without a
        /// heartbeat, so NotReceiveHeartbeatTimeout is in seconds only because the check timer
        /// period is 1000 ms. Each received heartbeat is counted once.
        /// </summary>
        private void CheckHeartbeat(object obj)
        {
            // isServerLive is written by ReceiveHeartbeat on the event's thread and read here on a
            // pool thread.
            if (!this.isServerLive)
            {
                this.currentTime++;
            }
            else
            {
                // A heartbeat that arrives during retry mode restores the 60-second send period
                // and clears the retry count.
                if (this.currentRetry != 0)
                {
                    this.sendHeartbeatTimer.Change(SendHeartbeatInterval, SendHeartbeatInterval);
                    this.currentRetry = 0;
                }
                this.currentTime = 0;
                this.isServerLive = false;
            }
            // Example: after 15 silent ticks the first timeout switches sending to 1 s, then every
            // 3 s. Timeouts 1 and 2 reset the tick count for another 15 seconds, and the third
            // calls ReconnectToServer.
            if (this.currentTime == NotReceiveHeartbeatTimeout)
            {
                if (this.currentRetry == 0)
                {
                    this.sendHeartbeatTimer.Change(1000, 3000);
                }
                this.currentRetry++;
                if (this.currentRetry < Retries)
                {
                    this.currentTime = 0;
                }
                else if (RequestData.GetInstance.CurrentConnectionManager != null)
                {
                    RequestData.GetInstance.CurrentConnectionManager.ReconnectToServer();
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the tick counting and resetting stay in CheckHeartbeat.
        /// </summary>
        private void ReceiveHeartbeat(object sender, EventArgs e)
        {
            Console.WriteLine("Receive heartbeat data at:" + DateTime.Now); 
            this.isServerLive = true;
        }

        /// <summary>
        /// AttachEvent must run first because it captures sidebarInfoViewModel, which ResetRoomInfo
        /// reads.
        /// </summary>
        private void BroadcastWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            this.AttachEvent();
            this.ResetRoomInfo();
            this.HeartbeatTest();
        }

        private void AttachEvent()
        {             
            // set state for receiving or diffusing
            this.HdBroadcastControlWindow.ManageBroadcastStateHandler += this.HdBroadcastRoomInfo.OnManageBroadcastState;

            // connect user list
            this.sidebarInfoViewModel = this.Sidebar.DataContext as SidebarInfoViewModel;
            if (this.sidebarInfoViewModel != null)
            {
                RequestData.GetInstance.RoomUserChangedHandler += this.sidebarInfoViewModel.UpdateUserList;
                RequestData.GetInstance.RaiseKickPlayerHandler += this.sidebarInfoViewModel.OnKickPlayerDataReaded;
            }
            // This and the other handlers added here are removed in BroadcastWindow_OnUnloaded, so
            // repeated Loaded/Unloaded pairs do not pile up subscriptions.
            RequestData.GetInstance.PlayControlHandler += this.HdBroadcastControlWindow.OnPlayControl;

            var broadcastControlViewModel = this.HdBroadcastControlWindow.DataContext as BroadcastControlViewModel;
            if (broadcastControlViewModel != null)
            {
                RequestData.GetInstance.RaisePraiseHandler += broadcastControlViewModel.OnRaisePraise;
            }
            RequestData.GetInstance.BroadcastRoomTimeInfoDataReaded += this.HdBroadcastControlWindow.SetPlayTime;
            // Connects the server's heartbeat event to the flag that CheckHeartbeat polls.
            RequestData.GetInstance.HeartbeatHandler += this.ReceiveHeartbeat;
        }


        /// <summary>
        ///     via roomInfoManager, reset broadcast window's room info.
        /// </summary>
        public void ResetRoomInfo()
        {
            // Without a RoomInfoManager there is nothing to reset from, so the room info and chat
            // are left as they are.
            if (this.RoomInfoManager == null)
                return;

            // reset user list and add handler in user list end. 
            if (this.sidebarInfoViewModel != null)
            {
                this.sidebarInfoViewModel.Items.Clear();
                this.sidebarInfoViewModel.AudienceCount = 0;
                // With no users yet, the view model waits for UpdateUserListHandler. The -= before
                // += keeps it to a single subscription however often this runs.
                if (this.RoomInfoManager.Users == null || this.RoomInfoManager.Users.count == 0)
                {
                    RequestData.GetInstance.UpdateUserListHandler -= this.sidebarInfoViewModel.UpdateUserList;
                    RequestData.GetInstance.UpdateUserListHandler += this.sidebarInfoViewModel.UpdateUserList;
                }
                else
                {
                    this.sidebarInfoViewModel.UpdateUserList(this,
                        new UserDataListEventArgs(this.RoomInfoManager.Users));
                }
            }

            var chatRoomViewModel = this.Sidebar.ChatRoom.DataContext as ChatRoomViewModel;
            if (chatRoomViewModel != null)
            {
                chatRoomViewModel.ChatMessages.Clear();
                // With no chat list yet, the view model waits for ReceivedRoomChatListHandler,
                // using the same remove-then-add pattern to avoid duplicate handlers.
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
            // Room status and the room info panel are set up after the sidebar and chat have been
            // reset.
            this.HdBroadcastControlWindow.InitRoomStatus(this.RoomInfoManager.RoomInfo);
            this.HdBroadcastRoomInfo.Init(this.RoomInfoManager);
        }

        /// <summary>
        /// Reverses AttachEvent, then drops RoomInfoManager's handlers, audio and timers.
        /// </summary>
        private void BroadcastWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {           
            this.HdBroadcastControlWindow.ManageBroadcastStateHandler -= this.HdBroadcastRoomInfo.OnManageBroadcastState;
            if (this.sidebarInfoViewModel != null)
            {
                RequestData.GetInstance.RoomUserChangedHandler -= this.sidebarInfoViewModel.UpdateUserList;
                RequestData.GetInstance.RaiseKickPlayerHandler -= this.sidebarInfoViewModel.OnKickPlayerDataReaded;
                RequestData.GetInstance.UpdateUserListHandler -= this.sidebarInfoViewModel.UpdateUserList;
            }
            RequestData.GetInstance.PlayControlHandler -= this.HdBroadcastControlWindow.OnPlayControl;

            var broadcastControlViewModel = this.HdBroadcastControlWindow.DataContext as BroadcastControlViewModel;
            if (broadcastControlViewModel != null) RequestData.GetInstance.RaisePraiseHandler -= broadcastControlViewModel.OnRaisePraise;
           
            RequestData.GetInstance.BroadcastRoomTimeInfoDataReaded -= this.HdBroadcastControlWindow.SetPlayTime;
            RequestData.GetInstance.HeartbeatHandler -= this.ReceiveHeartbeat; 

            // These are handlers of RoomInfoManager itself that this view never added; they are
            // removed here so the manager stops receiving server data once the view is gone.
            if (this.RoomInfoManager != null)
            {
                RequestData.GetInstance.UpdateUserListHandler -= this.RoomInfoManager.OnUpdateUserList;
                RequestData.GetInstance.GetRoomInfoHandler -= this.RoomInfoManager.OnGetRoomInfo;
                RequestData.GetInstance.ReceivedRoomChatListHandler -= this.RoomInfoManager.OnGetChatList;
            }

            // Audio is stopped only in the Speak and Pause states.
            if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Speak ||
                BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Pause)
            {
                this.HdBroadcastRoomInfo.HdBroadcastControl.StopAudio(false);
            }

            // clean event here..
            AudioSoundCapture.GetInstance.NewAudioFrameHandler -= this.HdBroadcastRoomInfo.HdBroadcastControl.GetInstance_NewFrame;

            // Disposing stops further callbacks, and setting null lets HeartbeatTest create fresh
            // timers on the next Loaded. The check timer goes first, and its running callback is
            // waited for, since that callback changes the send timer.
            if (checkHeartbeatTimer != null) {
                // Dispose(WaitHandle) signals the event once any running callback has finished,
                // and WaitOne blocks the calling thread until then.
                using (var disposed = new ManualResetEvent(false)) {
                    checkHeartbeatTimer.Dispose(disposed);
                    disposed.WaitOne();
                }
                checkHeartbeatTimer = null;
            }
            if (sendHeartbeatTimer != null) {
                // The send timer is disposed without waiting, because the check timer that changes
                // it has already stopped.
                sendHeartbeatTimer.Dispose();
                sendHeartbeatTimer = null;
            }
        }
    }
}
