/*
 * Code-behind for the home view. The navigation buttons ask the ShellViewModel on the main
 * window's DataContext to load a view. The two broadcast buttons allow or refuse entry to normal
 * or HD live rooms, based on BroadcastInfo's current state and the topbar's IsHDBroadcast flag. A
 * grouped room list sets which room the shell has selected. The HD button's image follows the
 * selected room's ApplyStatus and is refreshed on Loaded, on the topbar view model's
 * RoomMessageEventHandler event and on list selection changes. Loaded subscribes to that event and
 * builds the grouped list source, Unloaded unsubscribes, and hovering an element plays a short
 * elastic scale animation on it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Talvomex.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.User;
using Talvomex.ViewModels;
using Talvomex.Infrastructure.GlobalDefines;

namespace Talvomex.Views
{
    /// <summary>
    /// Interaction logic for HomeWindow.xaml
    /// </summary>
    public partial class HomeWindow : UserControl
    {
        public HomeWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the waiting window.
        /// </summary>
        private void ShowWaitingWindow()
        {
            // Opens the shared waiting window over the main window. Most navigation handlers call
            // this before LoadingView, so it is showing while the next view loads;
            // HomeButton_Click and the already-live paths of both broadcast buttons skip it.
            WaitingWindow.ShowWindow(Application.Current.MainWindow, true, "",true,10);
        }

        /// <summary>
        /// Reloads the home view directly, without the waiting window.
        /// </summary>
        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            // The shell is looked up on every click instead of being cached. If the main window's
            // DataContext is not a ShellViewModel, the click does nothing.
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.HomeWindow);
            }
        }

        private void MicroBroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            // Waiting window first, then LoadingView: the same order is used by the market, news,
            // message and dashboard buttons.
            ShowWaitingWindow();

            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.MicrowaveWindow);
            }
        }

        private void MarketButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();

            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.MarketWindow);
            }
        }

        private void NewsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();

            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.NewsWindow);
            }
        }

        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();

            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.MessageWindow);
            }
        }

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWaitingWindow();

            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                shellViewModel.LoadingView(ViewType.DashboardWindow);
            }
        }

        private void BroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            // While live, in either Running or Hear, the room is not entered again
            // and only the view switches. That switch is refused while an HD session is running.
            if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running
                || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Hear)
            {
                if (shellViewModel != null)
                {
                    if (shellViewModel.TopbarWindow.IsHDBroadcast)
                    {
                        MessageBoxEx.Show(Application.Current.MainWindow,
                                            "正在超清直播直播中，不能切换到普通视频直播状态。",
                                            "华远", MessageBoxButton.OK,
                                            MessageBoxImage.Asterisk, MessageBoxResult.OK);
                        return;
                    }
                    shellViewModel.TopbarWindow.IsHDBroadcast = false;
                    shellViewModel.LoadingView(ViewType.BroadcastWindow);
                }
                return;
            }
            // Not live: this branch asks BroadcastInfo to enter a room and does not call
            // LoadingView itself. OnRequestEnterRoom loads BroadcastWindow when it receives a
            // RoomManager.
            ShowWaitingWindow();

            if (shellViewModel != null)
            {
                // Clearing the flag marks the coming session as normal rather than HD, and the
                // live-state checks in both broadcast buttons read this flag. With no selected
                // room, RequestEnterRoom gets null and no second argument.
                shellViewModel.TopbarWindow.IsHDBroadcast = false;
                if (shellViewModel.SelectedItem != null)
                    BroadcastInfo.GetInstance.RequestEnterRoom(shellViewModel.SelectedItem.LiveRoomInfo, true);
                else
                    BroadcastInfo.GetInstance.RequestEnterRoom(null);
            }
            else
            {
                BroadcastInfo.GetInstance.RequestEnterRoom(null);
            }
        }

        private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Enter enlarges the hovered element; the leave handler below plays the reverse
            // animation.
            ScaleEasingAnimation(sender as FrameworkElement);
        }

        private void UIElement_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ScaleEasingAnimation(sender as FrameworkElement, false);
        }

        /// <summary>
        /// 播放放大动画
        /// </summary>
        public void ScaleEasingAnimation(FrameworkElement element, bool isEnlarge = true)
        {
            // Create and assign a transformation that you can animate.
            ScaleTransform transform = new ScaleTransform();
            // A new ScaleTransform replaces the element's current transform, which drops any
            // animation still running from the previous hover. So the shrink always starts at 1.1,
            // even if the enlarge had not finished.
            element.RenderTransform = transform;
            // The origin is relative, so (0.5, 0.5) makes the element scale about its centre
            // rather than its top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);

            // Create an Elastic ease function.
            ElasticEase ease = new ElasticEase();
            // EaseOut with one oscillation and zero springiness swings once around the target
            // value and settles by the end of the run.
            ease.EasingMode = EasingMode.EaseOut;
            ease.Oscillations = 1;
            ease.Springiness = 0;

            // Create the scale animation.
            DoubleAnimation doubleAnimation;
            // Enter goes from 1.0 to 1.1, which is 10% larger; leave goes from 1.1 back to 1.0.
            // Both last 200 ms.
            if (isEnlarge)
            {
                doubleAnimation =
                    new DoubleAnimation
                    {
                        From = 1.0,
                        To = 1.1,
                        EasingFunction = ease,
                        Duration = new TimeSpan(0, 0, 0, 0, 200)
                    };
            }
            else
            {
                doubleAnimation =
                    new DoubleAnimation
                    {
                        From = 1.1,
                        To = 1.0,
                        EasingFunction = ease,
                        Duration = new TimeSpan(0, 0, 0, 0, 200)
                    };
            }

            // One clock drives both ScaleX and ScaleY, so the two axes stay in step and the
            // scaling is uniform.
            AnimationClock clock = doubleAnimation.CreateClock();
            transform.ApplyAnimationClock(ScaleTransform.ScaleXProperty, clock);
            transform.ApplyAnimationClock(ScaleTransform.ScaleYProperty, clock);
        }

        private void OnRequestEnterRoom(object sender, GenericEventArgs<RoomManager> genericEventArgs)
        {
            // BeginInvoke queues the view load on this control's dispatcher thread, so the event
            // may be raised from any thread. The handler returns before the view is loaded, and
            // the RoomManager carried by the event is passed on to LoadingView.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
                if (shellViewModel != null)
                {
                    shellViewModel.LoadingView(ViewType.BroadcastWindow, genericEventArgs.Data);
                }
            }));
        }

        private void HDBroadcastButton_Click(object sender, RoutedEventArgs e)
        {
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            // Mirror image of BroadcastButton_Click: while live, switching to the HD view is
            // refused unless the running session is already HD.
            if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running
                || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Hear)
            {
                if (shellViewModel != null)
                {
                    if (!shellViewModel.TopbarWindow.IsHDBroadcast)
                    {
                        MessageBoxEx.Show(Application.Current.MainWindow,
                                            "正在普通视频直播中，不能切换到超清直播状态。",
                                            "华远", MessageBoxButton.OK,
                                            MessageBoxImage.Asterisk, MessageBoxResult.OK);
                        return;
                    }
                    shellViewModel.TopbarWindow.IsHDBroadcast = true;
                    shellViewModel.LoadingView(ViewType.HDBroadcastWindow);
                }
                return;
            }
            // Not live: without a shell nothing happens. IsHDBroadcast is set before the
            // SelectedItem check, so it stays true even when no room is selected and the method
            // returns.
            if (shellViewModel == null)
                return;
            shellViewModel.TopbarWindow.IsHDBroadcast = true;
            if(shellViewModel.SelectedItem==null)
                return;
            // ApplyStatus decides the outcome. 1 or 3 enters the room with the same call the
            // normal button uses. 0 opens the ApplyForTrying dialog, but only when the room's
            // InviterId equals the signed-in user's id. 2 shows its own message, and every other
            // value, including 0 for other users, shows the remaining message. Only the first
            // branch enters a room.
            if (shellViewModel.SelectedItem.LiveRoomInfo.ApplyStatus == 1 || shellViewModel.SelectedItem.LiveRoomInfo.ApplyStatus == 3)
            {
                BroadcastInfo.GetInstance.RequestEnterRoom(shellViewModel.SelectedItem.LiveRoomInfo, true);
            }
            else if (shellViewModel.SelectedItem.LiveRoomInfo.ApplyStatus == 0 && shellViewModel.SelectedItem.LiveRoomInfo.InviterId == AuthenticationUser.GetInstance.UserId)
            {
                ApplyForTrying tryWindow = new ApplyForTrying(shellViewModel.SelectedItem.LiveRoomInfo.RoomId);
                // ShowDialog blocks until the dialog closes; this method does not enter the room
                // afterwards.
                tryWindow.ShowDialog();
            }
            else if (shellViewModel.SelectedItem.LiveRoomInfo.ApplyStatus == 2)
            {
                MessageBoxEx.Show(Application.Current.MainWindow,
                                    "当前房间超清直播试用已过期，请联系客服。",
                                    "华远", MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk, MessageBoxResult.OK);
            }
            else
            {
                MessageBoxEx.Show(Application.Current.MainWindow,
                                    "当前房间没有超清直播权限，请联系房主。",
                                    "华远", MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk, MessageBoxResult.OK);
            }
        }

        private void HomeWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                TopbarViewModel viewModel = shellViewModel.TopbarWindow.DataContext as TopbarViewModel;
                if (viewModel != null)
                {
                    // Removing before adding keeps a single subscription even when Loaded fires
                    // more than once, which WPF can do when the view is shown again. Unloaded
                    // removes it.
                    viewModel.RoomMessageEventHandler -= TopbarWindow_RoomMessageEventHandler;
                    viewModel.RoomMessageEventHandler += TopbarWindow_RoomMessageEventHandler;
                    // Here the image is chosen from the topbar view model's SelectedItem, while
                    // the selection handler uses the shell's SelectedItem. Status 3 and unknown
                    // values map to the same image; for example, ApplyStatus 5 shows
                    // hd_broadcast.png.
                    if (viewModel.SelectedItem != null)
                    {
                        var status = viewModel.SelectedItem.LiveRoomInfo.ApplyStatus;
                        switch (status)
                        {
                            case 0:
                                HdBroadcastButton.ImageSource =
                                new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_No.png"));
                                break;
                            case 2:
                                HdBroadcastButton.ImageSource =
                                new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_end.png"));
                                break;
                            case 1:
                                HdBroadcastButton.ImageSource =
                               new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_trying.png"));
                                break;
                            case 3:
                                HdBroadcastButton.ImageSource =
                               new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                                break;
                            default:
                                HdBroadcastButton.ImageSource =
                          new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                                break;
                        }
                    }

                    // GetDefaultView returns the single default view shared by every binding to
                    // RoomInfoList, so this grouping applies to those bindings as well. Existing
                    // group descriptions are cleared first so that a repeated Loaded does not add
                    // a second RoomType grouping.
                    ICollectionView defaultCollectionView = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.RoomInfoList);
                    if (defaultCollectionView.GroupDescriptions.Count > 0)
                    {
                        defaultCollectionView.GroupDescriptions.Clear();
                    }
                    // Groups the rows by each item's RoomType property, which is looked up by name
                    // at runtime.
                    defaultCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("RoomType"));
                    // WPF throws if Items is not empty when ItemsSource is set, so the list is
                    // cleared first; once ItemsSource is set, Items may not be cleared.
                    if (RoomListView.ItemsSource == null)
                    {
                        RoomListView.Items.Clear();
                    }
                    RoomListView.ItemsSource = defaultCollectionView;
                }
            }
        }

        private void TopbarWindow_RoomMessageEventHandler(object sender, LiveRoomInfoEventArgs e)
        {
            // A null Data leaves the image unchanged. Otherwise the event's room gets the same
            // status-to-image mapping used in Loaded and in the selection handler.
            if (e.Data != null)
            {
                switch (e.Data.ApplyStatus)
                {
                    case 0:
                        HdBroadcastButton.ImageSource =
                           new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_No.png"));
                        break;
                    case 2:
                        HdBroadcastButton.ImageSource =
                           new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_end.png"));
                        break;
                    case 1:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_trying.png"));
                        break;
                    case 3:
                        HdBroadcastButton.ImageSource =
                          new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                        break;
                    default:
                        HdBroadcastButton.ImageSource =
                          new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                        break;
                }
            }

        }

        private void HomeWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            if (shellViewModel != null)
            {
                TopbarViewModel viewModel = shellViewModel.TopbarWindow.DataContext as TopbarViewModel;
                if (viewModel != null)
                {
                    // Drops the subscription made in Loaded, so the topbar view model no longer
                    // holds a reference to this control or updates its button after removal.
                    viewModel.RoomMessageEventHandler -= TopbarWindow_RoomMessageEventHandler;
                }
            }
        }

        private void RoomListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShellViewModel shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;
            // When nothing was added, for example because the selection was cleared, the shell's
            // SelectedItem is kept and only the image refresh below runs.
            if (e.AddedItems.Count > 0)
            {
                // Only the first added item is used, and the cast assumes the list holds
                // RoomInfoViewModel items.
                RoomInfoViewModel item = (RoomInfoViewModel)e.AddedItems[0];
                BroadcastState broadcastState = BroadcastInfo.GetInstance.CurrentBroadcastState;
                // Any state other than None counts as live here. Only a change to a room
                // with a different LiveId asks for confirmation; re-selecting the same live room,
                // or picking one while the shell holds no selected room, passes through.
                if (broadcastState != BroadcastState.None && shellViewModel != null && shellViewModel.SelectedItem != null)
                {
                    if (item.LiveId != shellViewModel.SelectedItem.LiveId)
                    {
                        MessageBoxResult result = MessageBoxEx.Show("正在直播中，切换直播间将停止当前的直播状态。确定要停止吗?", "华远", MessageBoxButton.OKCancel,
                                                                    MessageBoxImage.Question, MessageBoxResult.OK);
                        if (result != MessageBoxResult.OK)
                        {
                            // Cancel puts the previous row back, which raises SelectionChanged
                            // again with the old room. Its LiveId matches the shell's
                            // still-unchanged SelectedItem, so the second pass skips the prompt
                            // and stores the same item again.
                            RoomListView.SelectedItem = e.RemovedItems[0];
                            e.Handled = true;
                            return;
                        }
                        // Confirmed: the play controls are hidden and the control window of the
                        // current broadcast view is disposed. IsHDBroadcast decides whether
                        // BroadcastViewControl is treated as BroadcastWindow or HDBroadcastWindow.
                        // The broadcast state itself is not changed here.
                        shellViewModel.TopbarWindow.PlayControlBar.Visibility = Visibility.Hidden;
                        if (!shellViewModel.TopbarWindow.IsHDBroadcast)
                        {
                            BroadcastWindow broadcastWindow = shellViewModel.BroadcastViewControl as BroadcastWindow;
                            if (broadcastWindow != null && broadcastWindow.BroadcastControlWindow != null)
                            {
                                broadcastWindow.BroadcastControlWindow.Dispose();
                            }
                        }
                        else
                        {
                            HDBroadcastWindow hdBroadcastWindow = shellViewModel.BroadcastViewControl as HDBroadcastWindow;
                            if (hdBroadcastWindow != null && hdBroadcastWindow.HdBroadcastControlWindow != null)
                            {
                                hdBroadcastWindow.HdBroadcastControlWindow.Dispose();
                            }
                        }
                    }
                }
                // The shell's selection follows the list only after the prompt has been confirmed
                // or was not needed.
                if (shellViewModel != null)
                    shellViewModel.SelectedItem = item;
            }
            // Runs whether or not an item was added, so after every selection event the button
            // shows the image for the shell's current room.
            if (shellViewModel != null && shellViewModel.SelectedItem != null)
            {
                var status = shellViewModel.SelectedItem.LiveRoomInfo.ApplyStatus;
                switch (status)
                {
                    case 0:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_No.png"));
                        break;
                    case 2:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_end.png"));
                        break;
                    case 1:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast_trying.png"));
                        break;
                    case 3:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                        break;
                    default:
                        HdBroadcastButton.ImageSource =
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/hd_broadcast.png"));
                        break;
                }
            }

            // Marking the routed event handled stops SelectionChanged from bubbling to parent
            // elements.
            e.Handled = true;
        }
    }
}
