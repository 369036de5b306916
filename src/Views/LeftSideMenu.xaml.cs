/*
 * Switches the main shell between views through ShellViewModel.LoadingView, and marks a menu
 * button as current only when its view loads. Most buttons show a waiting window, post a Waiting
 * status, load the view and then post Close through WaitWindowOptionHandler. The two broadcast
 * buttons first check BroadcastInfo's state against the HD flag on the top bar. If a room is
 * already entered and its view is kept, they reload that view; otherwise they leave and request
 * entering the selected room. In that case the room view loads later in OnRequestEnterRoom, when
 * BroadcastInfo raises its enter event. HomeViewModel is read from the main window on Loaded, and
 * every handler depends on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls;
using Talvomex.Controls.Buttons;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Models;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.User;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// LeftSideMenu.xaml 的交互逻辑
    /// </summary>
    public partial class LeftSideMenu : UserControl
    {
        public LeftSideMenu()
        {
            InitializeComponent();
            // HomeButton counts as selected before any click.
            currentSelectedButton = HomeButton;
        }

        /// <summary>
        /// Button of the view last switched to; changed only here and in SwitchToButton.
        /// </summary>
        private ImageAndTextButton currentSelectedButton;
        /// <summary>
        /// Backing delegate for CloseWindowHandler, raised after each call to SwitchToButton.
        /// </summary>
        private EventHandler closeWindowHandler;  

        public ShellViewModel HomeViewModel
        {
            get;
            set;
        }

        #region EventHandler

        /// <summary>
        /// The custom accessors add subscribers to, and remove them from, closeWindowHandler, which
        /// OnCloseWindowHandler invokes.
        /// </summary>
        public event EventHandler CloseWindowHandler
        {
            add { closeWindowHandler += value; }
            remove { closeWindowHandler -= value; }
        }

        protected virtual void OnCloseWindowHandler()
        {
            // Copying the delegate to a local before the null check means that a subscriber
            // removed between the check and the call cannot cause a null invocation.
            EventHandler handler = closeWindowHandler;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }  

        /// <summary>
        /// 切换到选定的按钮
        /// </summary>
        /// <param name="button"></param>
        public void SwitchToButton(ImageAndTextButton button)
        {
            // Records the button and then raises CloseWindowHandler, so subscribers hear of every
            // switch, including re-selecting a view that is already shown.
            currentSelectedButton = button;
            OnCloseWindowHandler();
        }

        #endregion

        #region 按钮响应函数

        /// <summary>
        /// 展示等待窗口（显示正在加载）
        /// </summary>
        private void ShowWaitingWindow()
        {
            // Opens the waiting window over the main window; its text is then replaced and it is
            // closed through WaitWindowOptionHandler events.
            WaitingWindow.ShowWindow(Application.Current.MainWindow, true, "正在打开窗口...", true, 10);
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();
            // Replaces the waiting text; the Close event at the end of the handler is posted
            // whether or not the view loaded.
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Waiting, "正在切换到主页..."));

            var state = BroadcastInfo.GetInstance.CurrentBroadcastState;
            // The room is left only when the state is neither Enter nor Running, so an entered or
            // running broadcast stays open while the home page is shown.
            if (state != BroadcastState.Enter && state != BroadcastState.Running)
            {
                HomeViewModel.LeaveRoom();
            }
            if (HomeViewModel.LoadingView(ViewType.HomeWindow))       // 加载成功才进入页面，否则不进入
            {
                SwitchToButton(HomeButton);
            }

            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, string.Empty));
        }

        private void MarketButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Waiting, "正在切换到行情..."));

            // Same load-then-select pattern as HomeButton_Click, without the room check.
            if (HomeViewModel.LoadingView(ViewType.MarketWindow))
            {
                SwitchToButton(MarketButton);
            }
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, ""));
        }

        private void BroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            var state = BroadcastInfo.GetInstance.CurrentBroadcastState;
            // Any state other than None while in HD mode blocks the normal broadcast button, and
            // the handler returns if the box reports OK.
            if (state != BroadcastState.None && HomeViewModel.TopbarWindow.IsHDBroadcast) 
            {
                MessageBoxResult result = MessageBoxEx.Show(Application.Current.MainWindow, "正在超清直播中，停止当前直播后可切换到普通直播。", "盈通", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                if (result == MessageBoxResult.OK)
                {
                    return;
                }
            }
            // Clearing the HD flag here makes OnRequestEnterRoom pick the normal BroadcastWindow.
            HomeViewModel.TopbarWindow.IsHDBroadcast = false;
            // If the normal room view is already current, only the selection changes and nothing
            // is loaded.
            if (HomeViewModel.CurrentViewType == ViewType.BroadcastWindow)
            {
                SwitchToButton(BroadcastButton);
                return;
            }

            // Already inside a room whose view is kept: the room view is shown again without
            // entering the room a second time. A view dropped on leaving enters the room again.
            if (HomeViewModel.BroadcastViewControl != null && (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Enter || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running))
            {
                if (HomeViewModel.LoadingView(ViewType.BroadcastWindow))
                {
                    SwitchToButton(BroadcastButton);
                }
            }
            else
            {
                // No kept view, or not inside a room: leave first, then request entering the
                // selected room with false. The argument is null when nothing is selected, and the
                // view loads later in OnRequestEnterRoom, not here.
                ShowWaitingWindow();
                HomeViewModel.LeaveRoom();
                RoomInfoViewModel roomInfoViewModel = HomeViewModel.SelectedItem;
                BroadcastInfo.GetInstance.RequestEnterRoom(roomInfoViewModel == null ? null : roomInfoViewModel.LiveRoomInfo, false);
            }
        }

        // 响应进入房间成功事件
        private void OnRequestEnterRoom(object sender, GenericEventArgs<RoomManager> genericEventArgs)
        {
            // Queues the work on this control's dispatcher, so the view is loaded on the UI thread
            // and after the code raising the event has moved on.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The HD room opens only for a room whose trial is on (ApplyStatus 1 or 3), as HomeWindow checks.
                var room = ActiveRoomInfo.GetInstance.ActiveRoom;
                HomeViewModel.TopbarWindow.IsHDBroadcast = HomeViewModel.TopbarWindow.IsHDBroadcast && room != null && (room.ApplyStatus == 1 || room.ApplyStatus == 3);
                // The room manager from the event goes to LoadingView with the view type. For
                // example, IsHDBroadcast true with ApplyStatus 2 turns the flag false above, so
                // BroadcastWindow loads and BroadcastButton is selected.
                if (HomeViewModel.LoadingView(HomeViewModel.TopbarWindow.IsHDBroadcast ? ViewType.HDBroadcastWindow : ViewType.BroadcastWindow, genericEventArgs.Data))
                {
                    SwitchToButton(HomeViewModel.TopbarWindow.IsHDBroadcast ? HdBroadcastButton : BroadcastButton);
                }
                return;
            }));
        }

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Waiting, "正在进入我的空间..."));
            // Same load-then-select pattern as MarketButton_Click, for the dashboard view.
            if (HomeViewModel.LoadingView(ViewType.DashboardWindow))
            {
                SwitchToButton(DashboardButton);
            }
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, ""));
        }

        private void NewsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Waiting, "正在进入消息..."));
            // Same load-then-select pattern, for the message view.
            if (HomeViewModel.LoadingView(ViewType.MessageWindow))
            {
                SwitchToButton(MessageButton);
            }
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, ""));
        }

        #endregion

        #region 页面生命周期

        private void LeftSideMenu_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The "as" cast leaves HomeViewModel null if the main window's DataContext is not a
            // ShellViewModel; the click handlers use it without checking.
            HomeViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            // Only the Shell's own menu loads the entered room, not the one in NavigationMenuWindow.
            if (Window.GetWindow(this) is Shell)
            {
                // Subscribed on Loaded and removed on Unloaded, so room-entered events load views
                // only while this menu is attached.
                BroadcastInfo.GetInstance.RequestEnterRoomHandler += OnRequestEnterRoom;
            }
        }

        private void LeftSideMenu_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches from the BroadcastInfo instance so it no longer calls into this control
            // after it unloads.
            BroadcastInfo.GetInstance.RequestEnterRoomHandler -= OnRequestEnterRoom;
        }

        #endregion

        private void MicroBroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Waiting, "正在进入微播..."));
            // Same load-then-select pattern, for the MicrowaveWindow view.
            if (HomeViewModel.LoadingView(ViewType.MicrowaveWindow))
            {
                SwitchToButton(MicroBroadcastButton);
            }
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Close, ""));
        }

        private void HDBroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            
            var state = BroadcastInfo.GetInstance.CurrentBroadcastState;
            // Mirror of the broadcast check: any state other than None while not in HD mode blocks
            // switching to HD.
            if (state != BroadcastState.None && !HomeViewModel.TopbarWindow.IsHDBroadcast)
            {
                MessageBoxResult result = MessageBoxEx.Show(Application.Current.MainWindow, "正在普通直播模式中，停止当前直播后可切换到超清直播。", "盈通", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                if (result == MessageBoxResult.OK)
                {
                    return;
                }
            }
            // Read before the view check; it is null when no room is selected, which picks the
            // last branch below.
            RoomInfoViewModel roomInfoViewModel = HomeViewModel.SelectedItem;
            // If the HD view is already current, only the selection changes.
            if (HomeViewModel.CurrentViewType == ViewType.HDBroadcastWindow)
            {
                SwitchToButton(HdBroadcastButton);
                return;
            }

            // Already inside a room whose view is kept: the HD room view is loaded without entering again.
            if (HomeViewModel.BroadcastViewControl != null && (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Enter || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running))
            {
                if (HomeViewModel.LoadingView(ViewType.HDBroadcastWindow))
                {
                    SwitchToButton(HdBroadcastButton);
                }
            }
            else
            {
                // Set before entering so OnRequestEnterRoom can choose the HD view; it keeps the
                // flag only if the active room's ApplyStatus is 1 or 3.
                HomeViewModel.TopbarWindow.IsHDBroadcast = true;
                if (roomInfoViewModel != null)
                {
                    // For the normal or Trying status, the current view is dropped, the room is
                    // left and entry is requested with true. The HD view then loads when the enter
                    // event arrives.
                    if (roomInfoViewModel.LiveRoomInfo.ApplyStatus == (int) GlobalDefines.HdTrialStatus.normal
                        || roomInfoViewModel.LiveRoomInfo.ApplyStatus == (int) GlobalDefines.HdTrialStatus.Trying)
                    {
                        HomeViewModel.CurrentViewControl = null;
                        HomeViewModel.LeaveRoom();
                        BroadcastInfo.GetInstance.RequestEnterRoom(roomInfoViewModel.LiveRoomInfo, true);
                        SwitchToButton(HdBroadcastButton);
                    }

                    else if (roomInfoViewModel.LiveRoomInfo.ApplyStatus == (int) GlobalDefines.HdTrialStatus.CanTry
                             &&
                             roomInfoViewModel.LiveRoomInfo.InviterId ==
                             AuthenticationUser.GetInstance.UserId)
                    {
                        // For CanTry, when the current user is the room's inviter, a modal trial
                        // application dialog opens for this room id, and the handler waits until
                        // it closes.
                        var hdTrialWindow = new ApplyForTrying(roomInfoViewModel.LiveRoomInfo.RoomId);
                        hdTrialWindow.ShowDialog();
                    }
                    else if(roomInfoViewModel.LiveRoomInfo.ApplyStatus == (int)GlobalDefines.HdTrialStatus.Invalid) 
                    {
                        MessageBoxEx.Show(Application.Current.MainWindow, "当前房间超清直播试用已过期，请联系客服。", "盈通", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                    }else
                    {
                        // Any other status, including CanTry for a user who is not the inviter,
                        // ends with this message.
                        MessageBoxEx.Show(Application.Current.MainWindow, "当前房间没有超清直播权限，请联系房主。", "盈通", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                    }
                    // The HD button is selected after every status branch, including those that
                    // load no view, and IsHDBroadcast stays true.
                    SwitchToButton(HdBroadcastButton);
                }
                else
                {
                    // roomInfoViewModel is null on this branch, so the ternary always passes null
                    // and false, while IsHDBroadcast stays true from above.
                    HomeViewModel.LeaveRoom();
                    BroadcastInfo.GetInstance.RequestEnterRoom(roomInfoViewModel == null ? null : roomInfoViewModel.LiveRoomInfo, false);
                    SwitchToButton(HdBroadcastButton);
                }
            }
        }

    }
}
