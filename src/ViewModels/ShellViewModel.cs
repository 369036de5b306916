/*
 * Switches the shell's main area between views chosen by ViewType, and holds broadcast-room
 * controls in a slot apart from regular views. LoadingView first runs the leave handling for the
 * current type in OnClosingWindow. It then builds or reuses a control through GetUserControl, runs
 * OnEnteringWindow for a new type, and only then records the new type. Both broadcast types share
 * BroadcastViewControl, which is kept on leaving while a broadcast is Running or Speak and dropped
 * otherwise; other types replace CurrentViewControl. The top bar, reached through TopbarWindow,
 * shows or hides its room area and play bar on each switch and holds the selected room.
 */
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Data.GlobalCache;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Model.Unit.sys_ClassLib;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.MarketInfos.ViewModels;
using Talvomex.Modules.Message;
using Talvomex.Modules.Message.Views;
using Talvomex.Modules.User;
using Talvomex.Views;
using System;
using System.Windows;
using System.Windows.Controls;
using Transitionals;
using Transitionals.Transitions;

namespace Talvomex.ViewModels
{
    public class ShellViewModel : ViewModelBase
    {
        #region 属性

        private UserControl currentViewControl;

        /// <summary>
        /// Set to null whenever a broadcast type is shown, and rebuilt each time a non-broadcast
        /// type is loaded.
        /// </summary>
        public UserControl CurrentViewControl
        {
            get { return currentViewControl; }
            set { currentViewControl = value; OnPropertyChanged("CurrentViewControl"); }
        }

        private UserControl broadcastViewControl;

        /// <summary>
        /// Can stay non-null while a regular view is shown, when a broadcast kept running on
        /// leaving the room.
        /// </summary>
        public UserControl BroadcastViewControl
        {
            get { return broadcastViewControl; }
            set { broadcastViewControl = value; OnPropertyChanged("BroadcastViewControl"); }
        }

        private Transition currentTransition;

        public Transition CurrentTransition
        {
            get { return currentTransition; }
            set { currentTransition = value; OnPropertyChanged("CurrentTransition"); }
        }

        private bool isShowBroadcastWindow;

        /// <summary>
        /// True only while a broadcast type is the loaded view; the broadcast control itself may
        /// outlive this flag.
        /// </summary>
        public bool IsShowBroadcastWindow
        {
            get { return isShowBroadcastWindow; }
            set { isShowBroadcastWindow = value; OnPropertyChanged("IsShowBroadcastWindow"); }
        }

        // One selection: the top bar's, which its room box and HomeWindow's list both set.
        public RoomInfoViewModel SelectedItem
        {
            // Reads and writes through the top bar's view model, so TopbarWindow must be set and
            // its DataContext must be a TopbarViewModel, or the getter and setter throw.
            get { return ((TopbarViewModel)TopbarWindow.DataContext).SelectedItem; }
            set { ((TopbarViewModel)TopbarWindow.DataContext).SelectedItem = value; }
        }

        /// <summary>
        /// Holds default(ViewType) until the first successful LoadingView, and is used as the view
        /// being left.
        /// </summary>
        public ViewType CurrentViewType { get; set; }

        public Topbar TopbarWindow { get; set; }
        #endregion

        #region 方法

        /// <summary>
        /// Returns false and changes nothing when a BroadcastWindow is requested with no existing
        /// control and no obj, or when the current non-broadcast type is requested again; the shown
        /// OnClosingWindow returns true on every path, so it never causes a refusal.
        /// </summary>
        public bool LoadingView(ViewType type, object obj = null)
        {
            if (type == ViewType.BroadcastWindow && BroadcastViewControl == null && obj == null)
            {
                return false;
            }
            // A broadcast type requested again skips OnClosingWindow and may still switch the room
            // below.
            if (CurrentViewType.CompareTo(type) == 0)
            {
                if (type != ViewType.BroadcastWindow && type != ViewType.HDBroadcastWindow)
                {
                    return false;
                }
            }
            else if (!OnClosingWindow())
            {
                return false;
            }
            if (type == ViewType.BroadcastWindow)
            {
                IsShowBroadcastWindow = true;

                RoomManager roomTemp = obj as RoomManager;

                // An existing BroadcastWindow is reused as is; an HD control in the slot is
                // released first, then a new BroadcastWindow is built with obj as its room.
                if (BroadcastViewControl == null || BroadcastViewControl is HDBroadcastWindow)
                {
                    if (BroadcastViewControl is HDBroadcastWindow)
                    {
                        BroadcastViewControl = null;
                        // A full collection is forced after the other kind of control is released
                        // and before the new one is built.
                        GC.Collect();
                    }

                    BroadcastViewControl = GetUserControl(type, obj);
                }
                // A RoomManager without IsSwitchRoom leaves a reused window on its old room; a
                // freshly built window already received obj in GetUserControl.
                if (roomTemp != null && roomTemp.IsSwitchRoom)
                {
                    // Cleared as on the HD path, so a later load with the same RoomManager does
                    // not reset the room again.
                    roomTemp.IsSwitchRoom = false;
                    BroadcastWindow _broadcastWindow = BroadcastViewControl as BroadcastWindow;
                    if (_broadcastWindow != null)
                    {
                        _broadcastWindow.RoomInfoManager = roomTemp;
                        _broadcastWindow.ResetRoomInfo();
                    }
                }
                // Releases the previous regular view, since the broadcast slot is now the one
                // shown.
                CurrentViewControl = null;
            }
            else if (type == ViewType.HDBroadcastWindow)
            {
                IsShowBroadcastWindow = true;
                RoomManager roomTemp = obj as RoomManager;
                // Mirrors the BroadcastWindow path: a plain BroadcastWindow in the slot is
                // released before an HD one is built.
                if (BroadcastViewControl == null || BroadcastViewControl is BroadcastWindow)
                {
                    if (BroadcastViewControl is BroadcastWindow)
                    {
                        BroadcastViewControl = null;
                        GC.Collect();
                    }

                    BroadcastViewControl = GetUserControl(type, obj);
                }
                if (roomTemp != null && roomTemp.IsSwitchRoom)
                {
                    // Cleared so a later load with the same RoomManager does not reset the room
                    // again.
                    roomTemp.IsSwitchRoom = false;
                    HDBroadcastWindow _broadcastWindow = BroadcastViewControl as HDBroadcastWindow;
                    if (_broadcastWindow != null)
                    {
                        _broadcastWindow.RoomInfoManager = roomTemp;
                        _broadcastWindow.ResetRoomInfo();
                    }
                }
                CurrentViewControl = null;
            }
            else
            {
                // The broadcast control is not released here, so a running broadcast survives
                // while another view is shown.
                IsShowBroadcastWindow = false;
                CurrentViewControl = GetUserControl(type, obj);
            }
            // Entry handling runs only on a change of type, so reloading the same broadcast type
            // does not set up the top bar again.
            if (CurrentViewType.CompareTo(type) != 0)
            {
                OnEnteringWindow(type);
            }
            // Recorded last so that OnClosingWindow and the comparison above still see the type
            // being left.
            CurrentViewType = type;
            return true;
        }

        private void OnEnteringWindow(ViewType type)
        {
            // Collapsed for every type first; only the two broadcast cases make the room area
            // visible again.
            TopbarWindow.RoomInfoArea.Visibility = Visibility.Collapsed;

            switch (type)
            {
                #region 进入浏览器处理
                case ViewType.HomeWindow:
                    TopbarWindow.RoomInfoArea.Visibility = Visibility.Collapsed;
                    break;
                #endregion
                case ViewType.MarketWindow:
                    // CurrentViewControl already holds the new MarketWindow here, because
                    // LoadingView builds it before calling this method.
                    RaiseShowStockListViewEvent();
                    break;
                #region 进入直播间处理
                case ViewType.BroadcastWindow:
                    #region 进入直播间处理
                    BroadcastWindow broadcastWindow = this.BroadcastViewControl as BroadcastWindow;
                    if (TopbarWindow != null)
                    {
                        if (broadcastWindow != null)
                        {
                            TopbarWindow.IsHDBroadcast = false;
                            TopbarWindow.CurrentBroadcastWindow = broadcastWindow;
                        }
                        TopbarWindow.PlayControlBar.Visibility = Visibility.Collapsed;
                        // Needs a selected room in the top bar; with none, reading Title throws.
                        TopbarWindow.SelectedRoomTextBlock.Text = this.SelectedItem.Title;
                        TopbarWindow.RoomInfoArea.Visibility = Visibility.Visible;
                    }
                    #endregion
                    #region 离开k线界面
                    if (broadcastWindow != null && broadcastWindow.KLineWindow != null)
                    {
                        // Clears the flag that OnClosingWindow sets when the room is left during a
                        // live broadcast.
                        broadcastWindow.KLineWindow.LeavedWhenLive = false;
                    }
                    #endregion
                    break;
                #endregion
                #region 进入电台处理
                case ViewType.MicrowaveWindow:
                    {
                        //修改窗口初始化状态
                        if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Speak)
                        {
                            // CurrentViewControl is the freshly built MicrowaveWindow; its initial
                            // state is changed only while a broadcast is Running or Speak.
                            MicrowaveWindow mwWindow = this.CurrentViewControl as MicrowaveWindow;
                            if (mwWindow != null)
                            {
                                mwWindow.SetInitState(false);
                            }
                        }
                    }
                    break;
                #endregion
                #region 进入高清直播间处理
                case ViewType.HDBroadcastWindow:
                    {
                        HDBroadcastWindow hdBroadcastWindow = this.BroadcastViewControl as HDBroadcastWindow;
                        if (TopbarWindow != null)
                        {
                            if (hdBroadcastWindow != null)
                            {
                                // Tells the top bar that the current broadcast control is the HD
                                // kind.
                                TopbarWindow.IsHDBroadcast = true;
                                TopbarWindow.CurrentBroadcastWindow = hdBroadcastWindow;
                            }
                            TopbarWindow.PlayControlBar.Visibility = Visibility.Collapsed;
                            TopbarWindow.SelectedRoomTextBlock.Text = this.SelectedItem.Title;
                            TopbarWindow.RoomInfoArea.Visibility = Visibility.Visible;
                        }
                    }
                    break;
                #endregion
            }
        }

        /// <summary>
        /// Runs before CurrentViewType and the controls change, so it acts on the view being left.
        /// </summary>
        private bool OnClosingWindow()
        {
            switch (this.CurrentViewType)
            {
                case ViewType.MarketWindow:
                    // Delegates compare equal by target and method, so this new delegate removes
                    // the handler added on entry, as long as CurrentViewControl is still the same
                    // MarketWindow.
                    RemoveHideStockListViewEvent();
                    break;
                #region 离开直播间
                case ViewType.BroadcastWindow:
                    {
                        if (TopbarWindow != null)
                        {
                            TopbarWindow.CurrentBroadcastWindow = null;
                        }

                        // With no Running or Speak broadcast the room is left and its control
                        // dropped; otherwise the control is kept and the top bar's play bar shows
                        // the live state.
                        if (BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Running && BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Speak)
                        {
                            ActiveRoomInfo.GetInstance.IsInRoom = false;
                            this.BroadcastViewControl = null;
                            
                        }
                        else
                        {
                            if (TopbarWindow != null)
                            {
                                TopbarWindow.SetPlayStatus(BroadcastInfo.GetInstance.CurrentBroadcastState);
                                TopbarWindow.PlayControlBar.Visibility = Visibility.Visible;
                            }
                            //离开直播间
                            BroadcastWindow broadcastWindow = this.BroadcastViewControl as BroadcastWindow;
                            if (broadcastWindow != null && broadcastWindow.KLineWindow != null)
                            {
                                // Lets the K-line window know the room was left while a broadcast
                                // was still live.
                                broadcastWindow.KLineWindow.LeavedWhenLive = true;
                            }
                        }
                    }
                    break;
                #endregion
                #region 离开消息主页
                case ViewType.MessageWindow:
                    {
                        MessageRepesitory.GetInstance.CurrentRoomId = -1;
                    }
                    break;
                #endregion
                #region 离开我的主页
                case ViewType.DashboardWindow:
                    {
                        // GetUserInfo refreshes the cached user before the top bar's view model is
                        // asked to update.
                        GetUserInfo();
                        UpdateUserInfo();
                    }
                    break;
                #endregion
                #region 离开高清直播间
                case ViewType.HDBroadcastWindow:
                    {
                        if (TopbarWindow != null)
                        {
                            TopbarWindow.CurrentBroadcastWindow = null;
                        }

                        // Same rule as the plain broadcast case, but no K-line flag is set for the
                        // HD window.
                        if (BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Running && BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Speak)
                        {
                            ActiveRoomInfo.GetInstance.IsInRoom = false;
                            this.BroadcastViewControl = null;
                        }
                        else
                        {
                            if (TopbarWindow != null)
                            {
                                TopbarWindow.SetPlayStatus(BroadcastInfo.GetInstance.CurrentBroadcastState);
                                TopbarWindow.PlayControlBar.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    break;
                #endregion
            }
            return true;
        }

        public void ResetBroadcastRoomState()
        {
            // Drops the broadcast control and sets the state to None, without touching
            // CurrentViewType or ActiveRoomInfo.IsInRoom.
            this.BroadcastViewControl = null;
            BroadcastInfo.GetInstance.CurrentBroadcastState = BroadcastState.None;
        }

        private void RaiseShowStockListViewEvent()
        {
            if (TopbarWindow == null)
            {
                return;
            }

            // Does nothing unless the current view is a MarketWindow.
            MarketWindow marketWindow = this.CurrentViewControl as MarketWindow;

            if (marketWindow != null)
            {
                //设置StockListView的显示隐藏事件
                TopbarWindow.HideStockListViewHandler += new EventHandler(marketWindow.StockMarket.OperateStockListView);
            }
        }

        private void RemoveHideStockListViewEvent()
        {
            if (TopbarWindow == null)
            {
                return;
            }

            MarketWindow marketWindow = this.CurrentViewControl as MarketWindow;
            if (marketWindow != null)
            {
                //取消StockListView的显示隐藏事件 
                TopbarWindow.HideStockListViewHandler -= new EventHandler(marketWindow.StockMarket.OperateStockListView);
            }
        }

        /// <summary>
        /// Fetches the analyst config and rank for the current user; all four cached values are
        /// stored only after both calls return, so an exception from either call is logged and
        /// nothing is stored.
        /// </summary>
        private void GetUserInfo()
        {
            UintCell currentUser = AuthenticationUser.GetInstance.User;
            sys_GetUserInfo userInfo = new sys_GetUserInfo()
            {
                UId = currentUser.UserId
            };

            try
            {
                sys_UsersAnalystsInfo config = sys_UserManager_BLL.get_Sys_AnalystsConfig(userInfo);
                AnalystsRankInfo rankInfo = SysServiceConfig_BLL.GetAnalystsRankInfo(userInfo);

                UintCell user = AuthenticationUser.GetInstance.User;
                user.HeadImg = config.HeadImg;
                user.NickName = config.NickName;
                AuthenticationUser.GetInstance.AnalystsInfo = config;
                AuthenticationUser.GetInstance.AnalystsRankInfo = rankInfo;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("获取用户信息出现错误：" + ex.Message);
            }
        }

        private void UpdateUserInfo()
        {
            // Reaches the top bar through the application's main window, not through TopbarWindow.
            Shell shell = Application.Current.MainWindow as Shell;
            if (shell != null)
            {
                TopbarViewModel viewmodel = shell.Topbar.DataContext as TopbarViewModel;
                if (viewmodel != null)
                {
                    viewmodel.UpdateUserInfo();
                }
            }
        }

        /// <summary>
        /// Returns a new control on every call; a type with no case here yields null.
        /// </summary>
        private UserControl GetUserControl(ViewType type, object obj)
        {
            UserControl control = null;

            switch (type)
            {
                case ViewType.HomeWindow:
                    control = new HomeWindow();
                    break;
                case ViewType.MarketWindow:
                    {
                        // A null obj becomes an empty code, and a non-string obj becomes null
                        // through the as cast.
                        string code = obj != null ? obj as string : string.Empty;
                        control = new MarketWindow(code);
                    }
                    break;
                case ViewType.NewsWindow:
                    control = new NewsWindow();
                    break;
                case ViewType.BroadcastWindow:
                    control = new BroadcastWindow();
                    RoomManager roomTemp = obj as RoomManager;
                    BroadcastWindow _broadcastWindow = control as BroadcastWindow;
                    _broadcastWindow.RoomInfoManager = roomTemp;
                    // Only the plain broadcast window marks its K-line window as inside a room;
                    // both broadcast types set IsInRoom.
                    _broadcastWindow.KLineWindow.IsInBroadcastRoom = true;
                    ActiveRoomInfo.GetInstance.IsInRoom = true;
                    break;
                case ViewType.MicrowaveWindow:
                    control = new MicrowaveWindow();
                    break;
                case ViewType.MessageWindow:
                    control = new MessageWindow();
                    break;
                case ViewType.DashboardWindow:
                    control = new DashboardWindow();
                    break;
                case ViewType.HDBroadcastWindow:
                    control = new HDBroadcastWindow();
                    RoomManager roomHDTemp = obj as RoomManager;
                    HDBroadcastWindow _hdBroadcastWindow = control as HDBroadcastWindow;
                    _hdBroadcastWindow.RoomInfoManager = roomHDTemp;
                    ActiveRoomInfo.GetInstance.IsInRoom = true;
                    break;
            }
            return control;
        }

        /// <summary>
        /// Assigns CurrentTransition from an index: 4 and 5 both give a roll, and 8 and every
        /// unlisted index give a horizontal wipe.
        /// </summary>
        private void InitWindowTransMode(int index)
        {
            Transition transition;
            switch (index)
            {
                case 1:
                    transition = new StarTransition();
                    break;
                case 2:
                    transition = new RotateTransition();
                    break;
                case 3:
                    transition = new VerticalWipeTransition();
                    break;
                case 4:
                    transition = new RollTransition();
                    break;

                case 5:
                    transition = new RollTransition();
                    break;

                case 6:
                    transition = new DiamondsTransition();
                    break;

                case 8:
                    transition = new HorizontalWipeTransition();
                    break;
                case 9:
                    transition = new FadeAndBlurTransition();
                    break;
                case 22:
                    transition = new FadeTransition();
                    break;
                default:
                    transition = new HorizontalWipeTransition();
                    break;
            }
            CurrentTransition = transition;
        }

        public void LeaveRoom()
        {
            // With no active room, only a log line is written and no leave request is sent.
            LiveRoomInfo info = ActiveRoomInfo.GetInstance.ActiveRoom;
            if (info == null)
            {
                Log4Net.GetInstance.Logger.Info("没有保存当前房间的信息。");
                return;
            }
            //离开直播间
            if (BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Running || BroadcastInfo.GetInstance.CurrentBroadcastState == BroadcastState.Speak)
            {
                // An ongoing broadcast is exited before the room leave request is sent.
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.ExitBroadcast, BroadcastMode.PCMode);
            }

            // Only sends the request and logs; it does not change ActiveRoomInfo, the view type or
            // the broadcast control.
            BroadcastRoomApiWrapper.RequestLeaveRoom(info.RoomId);
            Log4Net.GetInstance.Logger.Info(string.Format("分析师{0}({1})退出了直播间{2}。",
                                        AuthenticationUser.GetInstance.User != null ?  AuthenticationUser.GetInstance.User.NickName : string.Empty,
                                        AuthenticationUser.GetInstance.UserId,
                                        ActiveRoomInfo.GetInstance.ActiveRoom !=null? ActiveRoomInfo.GetInstance.ActiveRoom.RoomId:0));
        }
        #endregion
    }
}
