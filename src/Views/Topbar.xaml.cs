namespace Talvomex.Views
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;

    using Talvomex.Controls;
    using Talvomex.Infrastructure;
    using Talvomex.Infrastructure.EventArg;
    using Talvomex.Infrastructure.GlobalDefines;
    using Talvomex.Modules.Authentication;
    using Talvomex.Modules.Boardcast;
    using Talvomex.Modules.Message;
    using Talvomex.Modules.Message.Views;
    using Talvomex.Modules.Update;
    using Talvomex.Modules.User;
    using Talvomex.ViewModels;
    using System.Windows.Media.Imaging;
    using System.Drawing;

    using Talvomex.Data.AsyncTcpCommunicate;
    using Talvomex.Model.Unit;

    using Screen = System.Windows.Forms.Screen;

    using Window = System.Windows.Window;

    /// <summary>
    /// Topbar.xaml 的交互逻辑
    /// </summary>
    public partial class Topbar : UserControl
    {
        /// <summary>
        /// The topbar view model.
        /// </summary>
        private readonly TopbarViewModel topbarViewModel;

        /// <summary>
        /// The invite me rooms window.
        /// </summary>
        private InviteMeRoomsWindow inviteMeRoomsWindow;

        /// <summary>
        /// The need raise change room event.
        /// </summary>
        private bool needRaiseChangeRoomEvent;

        /// <summary>
        /// Initializes a new instance of the <see cref="Topbar"/> class.
        /// </summary>
        public Topbar()
        {
            this.InitializeComponent();

            this.topbarViewModel = new TopbarViewModel();
            // The view model is created after InitializeComponent and set as DataContext. The XAML
            // bindings resolve against it.
            this.DataContext = this.topbarViewModel;
        }

        /// <summary>
        /// Gets or sets the current broadcast window.
        /// </summary>
        public UserControl CurrentBroadcastWindow { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is hd broadcast.
        /// </summary>
        public bool IsHDBroadcast { get; set; }

        #region 标题事件处理

        /// <summary>
        /// The top menu button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void TopMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            var navigationMenuWindow = new NavigationMenuWindow();
            this.SetPositionTopLeftCorner(Application.Current.MainWindow, navigationMenuWindow);
            navigationMenuWindow.Show();
        }

        /// <summary>
        /// The init room state.
        /// </summary>
        public void InitRoomState()
        {
            this.needRaiseChangeRoomEvent = false;
            this.needRaiseChangeRoomEvent = true;
        }

        /// <summary>
        /// The get screen.
        /// </summary>
        /// <param name="window">
        /// </param>
        /// <returns>
        /// The System . Windows . Forms . Screen.
        /// </returns>
        private Screen GetScreen(Window window)
        {
            return Screen.FromHandle(new WindowInteropHelper(window).Handle);
        }

        /// <summary>
        /// The set position top left corner.
        /// </summary>
        /// <param name="sourceWindow">
        /// The source window.
        /// </param>
        /// <param name="targetWindow">
        /// The target Window.
        /// </param>
        private void SetPositionTopLeftCorner(Window sourceWindow, Window targetWindow)
        {
            Rectangle screen = this.GetScreen(sourceWindow).WorkingArea;
            // A maximized main window is treated as starting at 0,0, so the menu lands 50 pixels
            // in from that corner. A normal window at Left 200, Top 100 puts the menu at Left 250.
            var left = sourceWindow.WindowState == WindowState.Maximized ? 0 : sourceWindow.Left;
            var top = sourceWindow.WindowState == WindowState.Maximized ? 0 : sourceWindow.Top;
            targetWindow.Left = left + 50;
            // When the menu's height added to the main window's Top would pass the working-area
            // height, the menu goes above instead. For example, Top 700 plus Height 400 is 1100,
            // which is more than a height of 1040, so the menu's Top becomes 700 - 400 = 300.
            // Otherwise it becomes 700 + 50 = 750.
            if (top + targetWindow.Height > screen.Height)
            {
                targetWindow.Top = top - targetWindow.Height;
            }
            else
            {
                targetWindow.Top = top + 50;    
            }            
        }

        /// <summary>
        /// The setup button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void SetupButton_Click(object sender, RoutedEventArgs e)
        {
            // A ContextMenu attached to a button opens only on right-click. Setting IsOpen here
            // also opens it on a normal click.
            this.SetupContextMenu.PlacementTarget = this;
            this.SetupContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The minus button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void MinusButton_Click(object sender, RoutedEventArgs e)
        {
            var shell = Application.Current.MainWindow as Shell;
            if (shell != null)
            {
                shell.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// The max button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void MaxButton_Click(object sender, RoutedEventArgs e)
        {
            var shell = Application.Current.MainWindow as Shell;
            if (shell != null)
            {
                var state = shell.WindowState;
                if (state == WindowState.Maximized)
                {
                    // IsAlternative and ToolTip switch the button between its maximize and restore
                    // looks. The title-bar double-click below repeats this exact toggle, and the
                    // two must stay in step.
                    this.MaxButton.IsAlternative = true;
                    shell.WindowState = WindowState.Normal;
                    this.MaxButton.ToolTip = "最大化";
                }
                else
                {
                    this.MaxButton.IsAlternative = false;
                    shell.WindowState = WindowState.Maximized;
                    this.MaxButton.ToolTip = "还原窗口";
                }
            }
        }

        /// <summary>
        /// The close button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var shell = Application.Current.MainWindow as Shell;
            if (shell != null)
            {
                // The broadcast control window is disposed before closing only while audio or
                // video is playing. In every state the shell is closed.
                if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running
                    || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Speak)
                {
                    var shellView = Application.Current.MainWindow.DataContext as ShellViewModel;
                    if (shellView != null)
                    {
                        // IsHDBroadcast decides which window type CurrentBroadcastWindow is cast
                        // to. With a mismatch, "as" gives null and nothing is disposed.
                        if (!IsHDBroadcast)
                        {
                            var broadcastWin = CurrentBroadcastWindow as BroadcastWindow;
                            if (broadcastWin != null && broadcastWin.BroadcastControlWindow != null)
                            {
                                broadcastWin.BroadcastControlWindow.Dispose();
                            }
                        }
                        else
                        {
                            var broadcastWin = CurrentBroadcastWindow as HDBroadcastWindow;
                            if (broadcastWin != null && broadcastWin.HdBroadcastControlWindow != null)
                            {
                                broadcastWin.HdBroadcastControlWindow.Dispose();
                            }

                        }
                    }
                }

                shell.Close();
            }
        }

        /// <summary>
        /// The title grid_ on mouse move.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void TitleGrid_OnMouseMove(object sender, MouseEventArgs e)
        {
            var shell = Application.Current.MainWindow as Shell;
            if (e.LeftButton == MouseButtonState.Pressed && shell != null)
            {
                // DragMove may only be called while the left button is down, and WPF throws
                // otherwise. That is why the button state is checked first.
                shell.DragMove();
            }
        }

        /// <summary>
        /// The title grid_ on mouse left button down.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void TitleGrid_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var shell = Application.Current.MainWindow as Shell;
            if (shell == null)
            {
                return;
            }

            // A double-click on the title area toggles between maximized and normal, the same as
            // MaxButton.
            if (e.ClickCount > 1)
            {
                var state = shell.WindowState;
                if (state == WindowState.Maximized)
                {
                    this.MaxButton.IsAlternative = true;
                    shell.WindowState = WindowState.Normal;
                    this.MaxButton.ToolTip = "最大化";
                }
                else
                {
                    this.MaxButton.IsAlternative = false;
                    shell.WindowState = WindowState.Maximized;
                    this.MaxButton.ToolTip = "还原窗口";
                }
            }
        }

        /// <summary>
        /// The help menu item_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var helpWindow = new HelpWindow();
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// The logout menu item_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Logout();
        }

        /// <summary>
        /// The check update menu item_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CheckUpdateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The update check is started from a new Update instance on each click.
            var update = new Update();
            update.CheckForUpdate();
        }

        /// <summary>
        /// The about menu item_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// The logout.
        /// </summary>
        private void Logout()
        {
            // If the confirmation is not OK, nothing changes. After OK the order is: leave the
            // room, log out, show the login window, and only then close the shell.
            MessageBoxResult result = MessageBoxEx.Show("你正在退出登录状态，确定要退出吗?", "直播助手", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            // ActiveRoomInfo is leaved only when its instance exists.
            if (ActiveRoomInfo.GetInstance != null)
            {
                ActiveRoomInfo.GetInstance.LeaveRoom();
            }

            var authentication = new Authentication(2);
            authentication.Logout();

            // The login window is opened before the shell closes. Under WPF's default
            // OnLastWindowClose shutdown mode, another window is therefore still open when the
            // main window goes.
            var loginWindow = new LoginWindow(false);
            loginWindow.Show();

            var shell = Application.Current.MainWindow as Shell;
            if (shell != null)
            {
                shell.Close();
            }
        }

        /// <summary>
        /// The home menu item click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void HomeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.livehome.example/");
        }

        /// <summary>
        /// The hide stock list view handler.
        /// </summary>
        public event EventHandler HideStockListViewHandler;

        /// <summary>
        /// The select stock type button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void SelectStockTypeButton_Click(object sender, RoutedEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null call.
            var handler = this.HideStockListViewHandler;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// The topbar_ on loaded.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Topbar_OnLoaded(object sender, RoutedEventArgs e)
        {
            // These singleton subscriptions keep this control reachable and receiving events. Each
            // one must be removed in Topbar_OnUnloaded. WPF can raise Loaded more than once, and
            // the paired removals keep this to a single subscription at a time.
            BroadcastInfo.GetInstance.BroadcastStateHandler += this.OnChangeBroadcastState;
            MessageRepesitory.GetInstance.ChangeUnreadMessageAmountHandler += this.topbarViewModel.OnReceiveMessage;
            RequestData.GetInstance.InviteAnalystInRoomHandler += this.OnInviteAnalystInRoom;
            RequestData.GetInstance.KickAnalystInRoomHandler += this.OnKickAnalystInRoom;
        }

        #region 修改直播状态

        /// <summary>
        /// The on change broadcast state.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnChangeBroadcastState(object sender, GenericEventArgs<BroadcastState> e)
        {
            // 在UI线程执行此方法
            this.Dispatcher.BeginInvoke(new Action(() =>
                { 
                    // BeginInvoke queues the update without waiting, so the state-change event can
                    // return at once. PlayButton may only be touched on the thread that owns it.
                    this.SetPlayStatus(e.Data);
                }));
        }

        /// <summary>
        /// The play button_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // None and Stop start a normal-mode broadcast. Running asks first and then stops.
            // Any other state, such as Speak, does nothing on click.
            BroadcastState state = BroadcastInfo.GetInstance.CurrentBroadcastState;
            switch (state)
            {
                case BroadcastState.None:
                case BroadcastState.Stop:
                    RequestData.GetInstance.OperateBroadcast(
                        OperateBroadcastType.Start, BroadcastMode.PCMode);
                    break;
                case BroadcastState.Running:
                    MessageBoxResult result = MessageBoxEx.Show("确定要停止直播吗?", "直播助手", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                    if (result != MessageBoxResult.OK)
                    {
                        return;
                    }

                    // The stop request is sent before the local room and views are torn down.
                    RequestData.GetInstance.OperateBroadcast(
                        OperateBroadcastType.Stop, BroadcastMode.PCMode);

                    this.PlayControlBar.Visibility = Visibility.Collapsed;

                    var shellView = Application.Current.MainWindow.DataContext as ShellViewModel;
                    if (shellView != null)
                    {
                        // Leaving the room comes before the broadcast view is cleared.
                        // CurrentBroadcastWindow is nulled so the close and kick handlers find no
                        // control window to dispose later.
                        shellView.LeaveRoom();
                        shellView.BroadcastViewControl = null;
                        this.CurrentBroadcastWindow = null;
                        // A microwave view that is showing is reset to its initial state after the
                        // stop.
                        if (shellView.CurrentViewType == ViewType.MicrowaveWindow)
                        {
                            var microWindow = shellView.CurrentViewControl as MicrowaveWindow;
                            if (microWindow !=  null)
                            {
                                microWindow.SetInitState(true);
                            }
                        }
                    }

                    break;
            }
        }


        /// <summary>
        /// 设置Play按钮状态
        /// </summary>
        /// <param name="state"> 状态 </param>
        public void SetPlayStatus(BroadcastState state)
        {
            // Only Running and Stop change the button. None, Speak and any other state leave
            // its image and tooltip as they were.
            switch (state)
            {
                case BroadcastState.Running:
                    this.PlayButton.ImageSource = new BitmapImage(new Uri("/Talvomex;component/Resources/Images/Stop_press-topmenu.png", UriKind.RelativeOrAbsolute));
                    this.PlayButton.AlternativeImageSource = new BitmapImage(new Uri("/Talvomex;component/Resources/Images/Stop_topmenu.png", UriKind.RelativeOrAbsolute));
                    this.PlayButton.ToolTip = "停止";
                    break;
                case BroadcastState.Stop:
                    this.PlayButton.ImageSource = new BitmapImage(new Uri("/Talvomex;component/Resources/Images/Play-topmenu.png", UriKind.RelativeOrAbsolute));
                    this.PlayButton.AlternativeImageSource = new BitmapImage(new Uri("/Talvomex;component/Resources/Images/Play_press-topmenu.png", UriKind.RelativeOrAbsolute));
                    this.PlayButton.ToolTip = "开始直播";
                    break;
            }
        }

        /// <summary>
        /// The return broadcast room button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ReturnBroadcastRoomButton_OnClick(object sender, RoutedEventArgs e)
        {
            var shellView = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellView != null)
            {
                if (!this.IsHDBroadcast)
                {
                    shellView.LoadingView(ViewType.BroadcastWindow);
                }
                else
                {
                    shellView.LoadingView(ViewType.HDBroadcastWindow);
                }
            }
        }

        #endregion

        /// <summary>
        /// The topbar_ on unloaded.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Topbar_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // This must mirror the four subscriptions in Topbar_OnLoaded exactly, including the
            // handler on topbarViewModel.
            BroadcastInfo.GetInstance.BroadcastStateHandler -= this.OnChangeBroadcastState;
            MessageRepesitory.GetInstance.ChangeUnreadMessageAmountHandler -= this.topbarViewModel.OnReceiveMessage;
            RequestData.GetInstance.InviteAnalystInRoomHandler -= this.OnInviteAnalystInRoom;
            RequestData.GetInstance.KickAnalystInRoomHandler -= this.OnKickAnalystInRoom;
        }

        /// <summary>
        /// The message button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            var shellView = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellView != null)
            {
                shellView.LoadingView(ViewType.MessageWindow);
            }
        }

        /// <summary>
        /// The on invite analyst in room.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        public void OnInviteAnalystInRoom(object sender, GenericEventArgs<InviteMeRoomInfo> e)
        {
            // Raised on the TCP reader thread; the lists and windows belong to the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => OnInviteAnalystInRoom(sender, e)));
                return;
            }
            var info = e.Data;
            // InviteMeRoomList and NewInviteAmount move together here and in OnManageInvite. An
            // already opened invite window gets the new entry pushed to it separately.
            this.topbarViewModel.InviteMeRoomList.Add(info);
            this.topbarViewModel.NewInviteAmount += 1;

            if (this.inviteMeRoomsWindow != null)
            {
                this.inviteMeRoomsWindow.AddNewInviteToList(info);
            }
        }

        /// <summary>
        /// The on manage invite.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnManageInvite(object sender, GenericEventArgs<int> e)
        {
            var inviteMeRoomList = this.topbarViewModel.InviteMeRoomList;
            // Only the first entry with a matching RoomId is removed. The counter drops only when
            // an entry was found, so an unknown id leaves both the list and the count unchanged.
            var inviteMeRoomInfo = inviteMeRoomList.FirstOrDefault(r => r.RoomId == e.Data);
            if (inviteMeRoomInfo != null)
            {
                inviteMeRoomList.Remove(inviteMeRoomInfo);
                this.topbarViewModel.NewInviteAmount -= 1;
            }
        }

        /// <summary>
        /// The on kick analyst in room.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        public void OnKickAnalystInRoom(object sender, GenericEventArgs<InviteLecturerInfo> e)
        {
            // Raised on the TCP reader thread; the lists and windows belong to the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => OnKickAnalystInRoom(sender, e)));
                return;
            }
            // 1.移除'我管理的直播间'下拉框选项
            var info = e.Data;
            var roomInfoViewModel = this.topbarViewModel.RoomInfoList.FirstOrDefault(r => r.LiveRoomInfo.RoomId == info.RoomId);
            if (roomInfoViewModel != null)
            {
                // The flag is cleared while the room leaves RoomInfoList, so the selection moving
                // away from it requests no switch; the switch is requested further down.
                this.needRaiseChangeRoomEvent = false;
                this.topbarViewModel.RoomInfoList.Remove(roomInfoViewModel);
                this.needRaiseChangeRoomEvent = true;
            }

            // 2.如果目标房间是被邀请用户的当前所在直播间，系统将自动切换到被邀请人自己的直播间
            if (ActiveRoomInfo.GetInstance.ActiveRoom != null && ActiveRoomInfo.GetInstance.ActiveRoom.RoomId == info.RoomId)
            {
                MessageBoxResult result = MessageBoxEx.Show("您在当前直播间的讲师身份已经被移除，系统正在切换到您自己的房间。", "直播助手", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                // The box offers only OK, so the switch runs unless the dialog returns some other
                // result.
                if (result == MessageBoxResult.OK)
                {
                    var state = BroadcastInfo.GetInstance.CurrentBroadcastState;
                    // Any state other than None disposes the control window before switching, not
                    // just the playing states. The window type disposed depends on IsHDBroadcast.
                    if (state != BroadcastState.None)
                    {
                        if (!this.IsHDBroadcast)
                        {
                            var broadcastWin = this.CurrentBroadcastWindow as BroadcastWindow;
                            if (broadcastWin != null && broadcastWin.BroadcastControlWindow != null)
                            {
                                broadcastWin.BroadcastControlWindow.Dispose();
                            }
                        }
                        else
                        {
                            var broadcastWin = this.CurrentBroadcastWindow as HDBroadcastWindow;
                            if (broadcastWin != null && broadcastWin.HdBroadcastControlWindow != null)
                            {
                                broadcastWin.HdBroadcastControlWindow.Dispose();
                            }
                        }
                    }

                    Controls.WaitingWindow.WaitingWindow.ShowWindow(Application.Current.MainWindow, true, "正在切换直播间...", true);

                    this.needRaiseChangeRoomEvent = true;
                    // Passing null goes with the message above about switching to the user's own
                    // room. The waiting window is shown before the request so it is already up
                    // while the room changes.
                    BroadcastInfo.GetInstance.RequestEnterRoom(null);
                }
            }
        }

        /// <summary>
        /// The my room combo box_ on selection changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void MyRoomComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var viewModel = (RoomInfoViewModel)comboBox.SelectedItem;
            BroadcastState state = BroadcastInfo.GetInstance.CurrentBroadcastState;
            // Only a choice made in a room switches rooms; a room leaving the list, or the selection
            // made in HomeWindow's list, does not.
            if (!this.needRaiseChangeRoomEvent || this.CurrentBroadcastWindow == null || viewModel == null)
            {
                return;
            }

            if (state != BroadcastState.None)
            {
                // When the new selection is not the user's own room, a running broadcast is
                // stopped only after confirmation. Switching back to the own room skips the
                // question.
                if (viewModel.RoomType != RoomType.我的直播间)
                {
                    MessageBoxResult result = MessageBoxEx.Show("正在直播中，切换直播间将停止当前的直播状态。确定要停止吗?", "直播助手", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                    if (result != MessageBoxResult.OK)
                    {
                        this.needRaiseChangeRoomEvent = false;
                        comboBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
                        this.needRaiseChangeRoomEvent = true;
                        return;
                    }
                }

                // The control window is disposed for any state other than None once the switch
                // goes ahead.
                if (!this.IsHDBroadcast)
                {
                    var broadcastWin = this.CurrentBroadcastWindow as BroadcastWindow;
                    if (broadcastWin != null && broadcastWin.BroadcastControlWindow != null)
                    {
                        broadcastWin.BroadcastControlWindow.Dispose();
                    }
                }
                else
                {
                    var broadcastWin = this.CurrentBroadcastWindow as HDBroadcastWindow;
                    if (broadcastWin != null && broadcastWin.HdBroadcastControlWindow != null)
                    {
                        broadcastWin.HdBroadcastControlWindow.Dispose();
                    }
                }
            }

            BroadcastInfo.GetInstance.RequestEnterRoom(viewModel.LiveRoomInfo, this.IsHDBroadcast);
        }

        /// <summary>
        /// The invite me rooms button_ on click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void InviteMeRoomsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A new dialog is built on each click and holds the view model's list itself. Its
            // three handlers are removed again in OnCloseWindow. ShowDialog blocks until the
            // dialog is closed.
            this.inviteMeRoomsWindow = new InviteMeRoomsWindow(this.topbarViewModel.InviteMeRoomList) { Owner = Application.Current.MainWindow };
            this.inviteMeRoomsWindow.AcceptedInviteRoomHandler += this.WindowOnAcceptedInviteRoomHandler;
            this.inviteMeRoomsWindow.ManageInviteHandler += this.OnManageInvite;
            this.inviteMeRoomsWindow.CloseWindowHandler += this.OnCloseWindow;
            this.inviteMeRoomsWindow.ShowDialog();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnCloseWindow(object sender, EventArgs e)
        {
            // The handlers are detached from the window so it no longer calls back into this
            // control after closing, and the field lets it go so new invites no longer reach it.
            if (this.inviteMeRoomsWindow != null)
            {
                this.inviteMeRoomsWindow.AcceptedInviteRoomHandler -= this.WindowOnAcceptedInviteRoomHandler;
                this.inviteMeRoomsWindow.ManageInviteHandler -= this.OnManageInvite;
                this.inviteMeRoomsWindow.CloseWindowHandler -= this.OnCloseWindow;
                this.inviteMeRoomsWindow = null;
            }
        }

        /// <summary>
        /// The window on accepted invite room handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void WindowOnAcceptedInviteRoomHandler(object sender, GenericEventArgs<LiveRoomInfo> e)
        {
            // Entries are matched by LiveId, so accepting the same room twice never adds a second
            // entry. Removal on a kick matches by RoomId instead.
            var roomInfoViewModel = this.topbarViewModel.RoomInfoList.FirstOrDefault(r => r.LiveRoomInfo.LiveId == e.Data.LiveId);
            if (roomInfoViewModel == null)
            {
                this.topbarViewModel.RoomInfoList.Add(new RoomInfoViewModel(e.Data) { RoomType = RoomType.邀请我的直播间 });
            }
        }

        /// <summary>
        /// 个人信息（头像点击事件）
        /// </summary>
        /// <param name="sender"> 
        /// 对象 
        /// </param>
        /// <param name="e"> 
        /// 按钮点击参数 
        /// </param>
        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            int userId = AuthenticationUser.GetInstance.UserId;
            var personnelInformation = new PersonnelInformationWindow(userId); 
            // Owner is set only when a main window exists, so the dialog can still open without
            // one.
            if (Application.Current.MainWindow != null)
            {
                personnelInformation.Owner = Application.Current.MainWindow;
            }
            personnelInformation.ShowDialog();
        }
    }
}
