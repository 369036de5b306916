/*
 * Runs the live audio panel for the active room through the states None, Running, Pause and Hear.
 * The play and stop buttons send Start or Stop requests through RequestData, and the state changes
 * later in OnPlayControl when the server's reply arrives. That reply calls StartAudio or StopAudio
 * when this user is the operator, and StartHear or StopHear for everyone else. While Running,
 * captured PCM frames arrive in GetInstance_NewFrame, which pushes them to AudioManager and, in PC
 * mode, also publishes them to an RTMP stream. InitRoomStatus or OnGetRoomInfo sets up the panel
 * from a room snapshot, and Dispose or the Unloaded handler tears it down according to the state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Model.Unit;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.ViewModels;
using Talvomex.Audio;

namespace Talvomex.Views
{
    /// <summary>
    ///     BroadcastControl.xaml 的交互逻辑
    /// </summary>
    public partial class BroadcastControl : IDisposable
    {
        #region 同步锁

        /// <summary>
        /// Held by GetInstance_NewFrame around each frame's unmanaged copy, push and RTMP send, so
        /// two frames never run those calls at the same time.
        /// </summary>
        private object locker = new object();

        #endregion

        /// <summary>
        /// Set once in the constructor and used as the DataContext; InitStatus writes the room's
        /// praise count into it.
        /// </summary>
        private readonly BroadcastControlViewModel broadcastControlViewModel;

        /// <summary>
        /// Built in StartAudio from a fixed base plus the active room id, and reused by
        /// GetInstance_NewFrame when it recreates the publish handle.
        /// </summary>
        private string rtmpServerUrl;
        /// <summary>
        /// Static, so every instance of this control shares one native publish handle. StartAudio
        /// resets it to IntPtr.Zero before creating, StopAudio returns it to IntPtr.Zero after a
        /// successful delete, and GetInstance_NewFrame recreates it after a failed send.
        /// </summary>
        private static IntPtr rtmpServerObj;

        /// <summary>
        /// Parsed once in the constructor from a "host:port" entry, so "host:5000" gives "host"
        /// here and 5000 in port. If parsing fails they keep null and 0, and both are still passed
        /// to openMediaLink.
        /// </summary>
        private readonly string ip;
        private readonly int port;

        /// <summary>
        /// Backing field only; writes go through CurrentBroadcastState so the mirrored copies stay
        /// in step.
        /// </summary>
        private BroadcastState broadcastState;

        /// <summary>
        /// Counts the calls to InitStatus that reach its default branch; it is never reset.
        /// </summary>
        private int count;

        /// <summary>
        /// Seconds elapsed in the current Running session. The timer tick adds one, and a Stoped
        /// reply resets it to 0.
        /// </summary>
        private long playTime;

        public BroadcastControl()
        {
            InitializeComponent();
            try
            {
                // Any exception from the lookup or the parse lands in the catch below and is only
                // logged, for example a missing colon (serverInfos[1] is out of range) or a
                // non-numeric port.
                var serverAddress = GlobalData.ServerList[ServerType.AudioServer];
                var serverInfos = serverAddress.Split(':');
                ip = serverInfos[0];
                port = int.Parse(serverInfos[1]);
            }
            catch (Exception)
            {
                Log4Net.GetInstance.Logger.Error("音频的服务器地址有错误。");
            }

            broadcastControlViewModel = new BroadcastControlViewModel();
            // The view model must exist before InitStatus runs, because InitStatus writes
            // PraiseCount into it.
            DataContext = broadcastControlViewModel;

            // StartAudio and StopAudio call Start and Stop on it, and a Started reply for this user
            // may come without a click here (the top bar's play button), so it exists from the start.
            timer = new DispatcherTimer();
            timer.Tick += DispatcherTimer_Tick;
            // The timer ticks on the dispatcher thread once per second. StartAudio starts it and
            // StopAudio's finally block stops it.
            timer.Interval = new TimeSpan(0, 0, 1);

            // StartAudio sets the slider back to 100 each time a broadcast starts.
            MasterVolumeSlider.Value = 100;
        }

        private DispatcherTimer timer;

        /// <summary>
        /// Stopped in BroadcastControl_OnUnloaded only when it is not null.
        /// </summary>
        private DispatcherTimer timerSendCapture;

        /// <summary>
        /// The setter acts only on a real change: assigning the current value does nothing. A
        /// change is pushed to the BroadcastInfo singleton and to BackgroudMusicPanel, so both
        /// always see the same state as this control.
        /// </summary>
        private BroadcastState CurrentBroadcastState
        {
            get { return broadcastState; }
            set
            {
                if (broadcastState != value)
                {
                    broadcastState = value;

                    BroadcastInfo.GetInstance.CurrentBroadcastState = value;
                    BackgroudMusicPanel.CurrentBroadcastState = value;
                }
            }
        }

        /// <summary>
        /// Teardown depends on the state. In Pause, capture is already stopped, so only the server
        /// is told to stop. Every path ends in None.
        /// </summary>
        public void Dispose()
        {
            //断开连接
            if (CurrentBroadcastState == BroadcastState.Hear)
            {
                // StopHear returns at once unless the state is Hear, so this branch only acts for
                // a listener.
                StopHear();
            }
            else if (CurrentBroadcastState == BroadcastState.Running)
            {
                BackgroudMusicPanel.StopPlayBackMusic(false);
                StopAudio();
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }
            else if (CurrentBroadcastState == BroadcastState.Pause)
            {
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }

            // StopAudio and StopHear leave the state unchanged when their teardown throws, so this
            // assignment still forces None on every path.
            CurrentBroadcastState = BroadcastState.None;
        }

        /// <summary>
        ///     管理直播按钮和直播时间的状态
        /// </summary>
        public event EventHandler<GenericEventArgs<BroadcastState>> ManageBroadcastStateHandler;

        private void OnManageBroadcastStateHandler(GenericEventArgs<BroadcastState> e)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a call on null.
            EventHandler<GenericEventArgs<BroadcastState>> handler = ManageBroadcastStateHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            playTime++;
            // playTime counts seconds and a DateTime tick is 100 ns, hence TimeSpan.TicksPerSecond.
            // For example, 3725 s gives 37,250,000,000 ticks, which is 1 h 02 min 05 s.
            var date = new DateTime(playTime*TimeSpan.TicksPerSecond);
            // Hours come from (Day - 1) * 24 + Hour, so they keep counting past a day. The custom
            // format ":mm:ss" adds the minutes and seconds with a leading separator. For example,
            // 3725 s gives "1" plus ":02:05", and 90000 s (day 2, hour 1) gives "25:00:00".
            PlayTimeTextBlock.Text = (date.Day - 1)*24 + date.Hour + string.Format("{0::mm:ss}", date);
        }

        #region 点击事件

        /// <summary>
        /// This does not change state itself. It only sends a request, and the state changes when
        /// OnPlayControl gets the server's reply. Confirmation is asked only from None; resuming
        /// from Pause sends Start directly. In Hear state nothing is sent.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when no broadcast exists yet. A Cancel returns before any
            // request is sent.
            if (CurrentBroadcastState == BroadcastState.None)
            {
                MessageBoxResult result = MessageBoxEx.Show(Application.Current.MainWindow, "确定要开始直播吗?", "讯达", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }

            if (CurrentBroadcastState == BroadcastState.None ||
                CurrentBroadcastState == BroadcastState.Pause)
            {
                // The mode is set to PCMode before Start is sent, because StartAudio and
                // GetInstance_NewFrame read it to decide whether to create and feed the RTMP
                // stream.
                RequestData.GetInstance.BroadcastMode = BroadcastMode.PCMode;
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Start, BroadcastMode.PCMode);
            }
            else if (CurrentBroadcastState == BroadcastState.Running)
            {
                MessageBoxResult result = MessageBoxEx.Show(Application.Current.MainWindow, "确定要停止直播吗?", "讯达", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                if (result != MessageBoxResult.OK)
                {
                    return;
                }

                // The frame handler is detached before Stop is sent, so captured frames stop
                // reaching the push and RTMP path while the Stoped reply is pending. StopAudio
                // detaches it again, which does no harm.
                AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }
        }

        /// <summary>
        /// Unlike PlayButton_Click, this sends Stop from Pause and Hear as well as Running. The
        /// confirmation box here has no owner window.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentBroadcastState == BroadcastState.None)
            {
                MessageBoxEx.Show("直播并没有开始，不需要停止。", "");
                return;
            }

            MessageBoxResult result = MessageBoxEx.Show("确定要停止直播吗?", "讯达", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
        }

        #endregion

        #region 数据更新

        /// <summary>
        /// Turns server replies and notices about a broadcast into state changes. A non-zero Code
        /// is shown and logged, and a reply for a room other than the active one is dropped. isMe
        /// picks the role: the operator captures and sends audio, and any other user listens. UI
        /// changes are posted with Dispatcher.BeginInvoke so this can run off the UI thread. The
        /// state events are raised directly on the calling thread.
        /// </summary>
        public void OnPlayControl(object sender, PlayControlDataEventArgs e)
        {
            LiveSessionManagement liveSession = e.OperateData;

            if (liveSession.Code != 0)
            {
                MessageBoxEx.Show(liveSession.Msg, "");
                Log4Net.GetInstance.Logger.Error(liveSession.Msg);
                return;
            }

            if (null == ActiveRoomInfo.GetInstance.ActiveRoom || ActiveRoomInfo.GetInstance.ActiveRoom.RoomId != liveSession.RoomNumber)
            {
                Log4Net.GetInstance.Logger.Error("没有记录当前房间的信息。");
                return;
            }

            // The active field carries the operation as an OperateBroadcastType value. Values
            // other than Started, Paused and Stoped match no case and change nothing.
            var responseOperateLive = HandleJson.DeserializeJson<ResponseOperateLive>(liveSession.Json);

            //自己操作的还是其它用户
            var isMe = AuthenticationUser.GetInstance.UserId == responseOperateLive.operatorId;

            try
            {
                switch ((OperateBroadcastType) responseOperateLive.active)
                {
                    case OperateBroadcastType.Started:
                        if (isMe)
                        {
                            // StartAudio also returns true when the state is already Running. On
                            // false, Stop is sent back so the server does not keep a started
                            // broadcast that this client is not capturing.
                            if (StartAudio())
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.ToolTip = "停止";
                                    PlayButton.IsSelected = true;
                                    BackGroundMusicButton.IsEnabled = true;
                                    AudioChannelBtn.IsEnabled = true;
                                    MasterVolumeSlider.IsEnabled = true;
                                }));

                                // Handlers receive Running even though the posted UI changes may
                                // not have run yet.
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Running));
                            }
                            else
                            {
                                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
                            }
                        }
                        else
                        {
                            // For another user's broadcast, the controls are disabled and local
                            // music is stopped before listening starts. The button stays disabled
                            // whether or not StartHear succeeds.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.IsEnabled = false;
                                AudioChannelBtn.IsEnabled = false;
                                MasterVolumeSlider.IsEnabled = false;
                                BackgroudMusicPanel.StopPlayBackMusic(false);
                            }));

                            if (StartHear())
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.ToolTip = "正在直播中…";
                                    BackGroundMusicButton.IsEnabled = false;
                                    AudioChannelBtn.IsEnabled = false;
                                    MasterVolumeSlider.IsEnabled = false;
                                }));
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Hear));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.ToolTip = "音频初始化失败，无法接收直播数据";
                                }));
                            }
                        }

                        break;
                    case OperateBroadcastType.Paused:
                        // Pause is announced to handlers before either role tears anything down.
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Pause));
                        if (isMe)
                        {
                            // Leaves the state at Pause. A later Stoped notice or Dispose then
                            // only moves it to None or sends Stop, because the capture is
                            // already torn down.
                            StopAudio(true);

                            BackgroudMusicPanel.StopPlayBackMusic(false);

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.ToolTip = "开始直播";
                            }));

                        }
                        else
                        {
                            // StopHear moves a listener from Hear to None, not to Pause. Only the
                            // operator's side ever holds the Pause state.
                            StopHear();

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.ToolTip = "等待开始直播";
                                BackGroundMusicButton.IsEnabled = false;
                            }));
                        }

                        break;
                    case OperateBroadcastType.Stoped:
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));

                        // Reset here so the next Running session counts from zero. The text shown
                        // is reset separately in the posted block below.
                        playTime = 0;
                        if (isMe)
                        {
                            BackgroudMusicPanel.StopPlayBackMusic(false);
                            // After a pause the state is already Pause, so StopAudio only moves it
                            // to None.
                            StopAudio();
                        }
                        else
                        {
                            StopHear();
                        }

                        // Both roles end with every control re-enabled and the timer text back at
                        // "0:00:00".
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AudioChannelBtn.IsEnabled = true;
                            MasterVolumeSlider.IsEnabled = true;
                            BackGroundMusicButton.IsEnabled = true;
                            PlayButton.IsEnabled = true;
                            PlayButton.ToolTip = "开始直播";
                            PlayButton.IsSelected = false;
                            PlayTimeTextBlock.Text = "0:00:00";
                        }));

                        break;
                }
            }
            catch (Exception exception)
            {
                // Logs only the message. The state stays wherever the failing step left it.
                Log4Net.GetInstance.Logger.Error("直播间在直播时发生错误：" + exception.Message);
            }
        }

        /// <summary>
        /// A null snapshot defers setup: OnGetRoomInfo is subscribed and runs InitStatus when room
        /// info arrives. Otherwise InitStatus runs at once on the caller's thread, which must
        /// therefore be the UI thread.
        /// </summary>
        public void InitRoomStatus(RoomMessage roomMessage)
        {
            if (null == roomMessage)
            {
                RequestData.GetInstance.GetRoomInfoHandler += OnGetRoomInfo;
            }
            else
            {
                InitStatus(roomMessage);
            }
        }

        public void OnGetRoomInfo(object sender, RoommessageEventArgs e)
        {
            // Unsubscribes first, so one subscription handles exactly one room info reply.
            RequestData.GetInstance.GetRoomInfoHandler -= OnGetRoomInfo;

            var roomMessage = e.RoomInfoData;

            // InitStatus touches PlayButton directly, so it is posted to the UI thread, and its
            // exceptions are logged here instead of reaching the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    InitStatus(roomMessage);
                }
                catch (Exception ex)
                {
                    Log4Net.GetInstance.Logger.Error("BroadcastControl::OnGetRoomInfo:: BeginInvoke :" + ex.Message);
                }
            }));
        }

        /// <summary>
        /// Sets up the panel for a room being entered. The play button is enabled only when this
        /// user is the current lecturer or curr_lecturer is 0. If this user is the lecturer, Stop
        /// is sent at once and the room is treated as Ending. For example, curr_lecturer 0 leads to
        /// Ending, the default branch and an enabled button. Another user's id with status Running
        /// and mode PC leads to StartHear and a disabled button.
        /// </summary>
        private void InitStatus(RoomMessage roomMessage)
        {
            if (null != roomMessage)
            {
                bool enabled = false;

                // With no signed-in user, -1 is used, so neither the lecturer match nor the
                // lecturer-0 case is taken for that user.
                int userId = AuthenticationUser.GetInstance.User != null ? AuthenticationUser.GetInstance.UserId : -1;
                bool isMe = (userId == roomMessage.curr_lecturer);

                if (isMe || roomMessage.curr_lecturer == 0)
                {
                    enabled = true;
                }

                if (isMe)
                {
                    RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
                }
                
                RoomStatus status;

                if (roomMessage.curr_lecturer == 0 || isMe)
                {
                    status = RoomStatus.Ending;
                }
                else
                {
                    // The raw status is used only when someone else is lecturing.
                    status = (RoomStatus)roomMessage.status;
                }

                switch (status)
                {
                    case RoomStatus.Running:
                        // Only PC mode audio can be heard here. Any other mode disables the play
                        // button and points the user elsewhere through the tooltip.
                        if (roomMessage.mode == (int)BroadcastMode.PCMode) //mode:0 PC模式
                        {
                            if (StartHear())
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.ToolTip = "正在直播中…";
                                    BackGroundMusicButton.IsEnabled = false;
                                    BackgroudMusicPanel.StopPlayBackMusic(false);
                                }));
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Hear));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.ToolTip = "音频初始化失败，无法接收直播数据";
                                }));
                            }
                        }
                        else //手机模式
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.IsEnabled = false;
                                PlayButton.ToolTip = "正在超清直播中，请返回主页面后进入普通视频直播直播房间。";
                                BackGroundMusicButton.IsEnabled = false;
                                BackgroudMusicPanel.StopPlayBackMusic(false);
                            }));
                        }

                        break;
                    case RoomStatus.Pause:
                        // StopHear does nothing unless the state is Hear, so on first entry only
                        // the tooltip and the Pause event apply.
                        StopHear();
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PlayButton.ToolTip = "等待开始直播";
                        }));

                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Pause));

                        break;
                    default:
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PlayButton.ToolTip = "开始直播";
                        }));

                        // On the second call that reaches this branch, handlers get None twice; on
                        // every other call they get it once.
                        count++;
                        if (2 == count)
                        {
                            OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));
                        }

                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));
                        break;
                }

                // Set directly rather than through the dispatcher, so this line needs the UI
                // thread. It runs before the blocks posted above, which may set IsEnabled again.
                PlayButton.IsEnabled = enabled;

                if (null != broadcastControlViewModel)
                {
                    broadcastControlViewModel.PraiseCount = roomMessage.praises;
                }
            }
        }

        /// <summary>
        /// Only a listener in Hear shows the time sent by the server, and only for the active room.
        /// The operator's own timer drives the text while Running.
        /// </summary>
        public void SetPlayTime(object sender, BroadcastRoomTimeInfoEventArgs e)
        {
            if (CurrentBroadcastState != BroadcastState.Hear)
            {
                return;
            }

            if (null == ActiveRoomInfo.GetInstance.ActiveRoom)
            {
                Log4Net.GetInstance.Logger.Error("没有记录当前房间的信息。");
                return;
            }

            if (ActiveRoomInfo.GetInstance.ActiveRoom.RoomId != e.Data.RoomId)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() => { PlayTimeTextBlock.Text = e.Data.Time; }));
        }

        /// <summary>
        /// While a broadcast is running or being heard, the button shows the "stop" style.
        /// SwitchToPauseStatus and SwitchToStopStatus both go back to the "play" style.
        /// </summary>
        private void SwitchToStartStatus()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var style = Application.Current.FindResource("BroadcastImageButton_stop") as Style;
                PlayButton.Style = style;
            }));
        }

        private void SwitchToPauseStatus()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var style = Application.Current.FindResource("BroadcastImageButton_play") as Style;
                PlayButton.Style = style;
            }));
        }

        private void SwitchToStopStatus()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var style = Application.Current.FindResource("BroadcastImageButton_play") as Style;
                PlayButton.Style = style;
            }));
        }

        #endregion

        #region 播音上耳机

        /// <summary>
        /// Rebuilds the device menu on every open from the current device list. The old items lose
        /// their Click handler before being cleared, and the item whose name equals
        /// SelectAudioDescription is shown checked. Failures are logged with message and stack
        /// trace, and the menu stays closed.
        /// </summary>
        private void AudioChanelChangeButton_MouseClick(object sender, RoutedEventArgs e)
        {
            foreach (var obj in AudioChanelMenu.Items)
            {
                var item = obj as MenuItem;
                if (null != item)
                {
                    item.Click -= menuItem_Click;
                }
            }

            AudioChanelMenu.Items.Clear();

            try
            {
                var audioDevices = AudioSoundCapture.GetAllAudioDevicesNames();

                //放置其它音频项目
                foreach (var audioDevice in audioDevices)
                {
                    var menuItem = new MenuItem
                    {
                        Header = audioDevice
                    };

                    menuItem.Click += menuItem_Click;

                    if (audioDevice == AudioSoundCapture.SelectAudioDescription)
                    {
                        menuItem.IsChecked = true;
                    }

                    AudioChanelMenu.Items.Add(menuItem);
                }

                // Opens above the channel button, shifted 3 units up.
                AudioChanelMenu.PlacementTarget = AudioChannelBtn;
                AudioChanelMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                AudioChanelMenu.HorizontalOffset = 0;
                AudioChanelMenu.VerticalOffset = -3;

                AudioChanelMenu.IsOpen = true;
            }
            catch (Exception exception)
            {
                Log4Net.GetInstance.Logger.Error("打开音频设备菜单错误：" + exception.Message);
                Log4Net.GetInstance.Logger.Error("打开音频设备菜单错误：" + exception.StackTrace);
            }
        }

        /// <summary>
        /// Stores the chosen device name, then picks the icon by a case-insensitive substring test.
        /// "USB Mic" gets the mic image, and "Stereo Mix" gets the other image. Outside Running the
        /// choice only takes effect at the next StartAudio.
        /// </summary>
        private void menuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;

            if (null != menuItem)
            {
                AudioSoundCapture.SelectAudioDescription = menuItem.Header.ToString();

                if (AudioSoundCapture.SelectAudioDescription.IndexOf("麦克风", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    AudioSoundCapture.SelectAudioDescription.IndexOf("mic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    AudioSoundCapture.SelectAudioDescription.IndexOf("主声音捕获驱动程序", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Dispatcher.BeginInvoke(new Action(() => { AudioChanelImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Images/mic.png")); }));
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => { AudioChanelImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Images/audiochanelother.png")); }));
                }

                if (CurrentBroadcastState != BroadcastState.Running)
                {
                    return;
                }

                // If capture is running, capture and push are stopped and started again so the new
                // device is used, with the push at 22050 Hz as in StartAudio. Otherwise the
                // handler is removed then added, which leaves exactly one subscription, and
                // capture starts.
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                    if (AudioManager.HaveInit)
                    {
                        AudioManager.stopPushAudioPcm();
                    }

                    AudioSoundCapture.GetInstance.Start();
                    if (AudioManager.HaveInit)
                    {
                        AudioManager.startPushAudioPcm(22050);
                    }
                }
                else
                {
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler += GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.Start();
                    if (AudioManager.HaveInit)
                    {
                        AudioManager.startPushAudioPcm(22050);
                    }
                }
            }
        }

        /// <summary>
        /// Frames are dropped until AudioManager is initialised and while background music plays.
        /// Each kept frame is copied into a new unmanaged buffer of data.Length bytes, given to
        /// pushAudioPcm and, in PC mode, to the RTMP publisher, and then freed.
        /// </summary>
        public void GetInstance_NewFrame(object sender, AudioFrameArgs e)
        {
            if (AudioManager.HaveInit && (!BackgroudMusicPanel.IsPlayingMusic))
            {
                byte[] data = e.AudioFrame;
                bool lockTaken = false;
                try
                {
                    // The ref overload sets lockTaken only once the lock is held, so the finally
                    // block releases only a lock this call owns.
                    Monitor.Enter(locker, ref lockTaken);
                    var buffer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    AudioManager.pushAudioPcm(buffer, data.Length);

                    if(RequestData.GetInstance.BroadcastMode == BroadcastMode.PCMode)
                    {
                        #region 推rtmp
                        if (RTMPModHelper.IsContected)
                        {
                            // 22050 matches the rate given to startPushAudioPcm. On a failed send
                            // the handle is deleted and recreated, but this frame is not resent.
                            int ret = RTMPModHelper.RTMPMOD_PublishSendAudio(rtmpServerObj, buffer, data.Length, 22050, 1);
                            if (ret != 0)
                            {
                                Console.WriteLine("RTMPMOD_PublishSendAudio :" + ret);
                                RTMPModHelper.RTMPMOD_PublishDelete(rtmpServerObj);
                                ret = RTMPModHelper.RTMPMOD_PublishCreate(ref rtmpServerObj, rtmpServerUrl);
                                if (ret != 0)
                                {
                                    Log4Net.GetInstance.Logger.Error("打开推送流失败");
                                    RTMPModHelper.IsContected = false;
                                }
                                else
                                {
                                    RTMPModHelper.IsContected = true;
                                }
                            }
                        }
                        else
                        {
                            // When not connected, PublishCreate is tried again on every frame. The
                            // frame that triggers the attempt is not sent.
                            int ret = RTMPModHelper.RTMPMOD_PublishCreate(ref rtmpServerObj, rtmpServerUrl);
                            if (ret != 0)
                            {
                                Log4Net.GetInstance.Logger.Error("打开推送流失败");
                                RTMPModHelper.IsContected = false;
                            }
                            else
                            {
                                RTMPModHelper.IsContected = true;
                            }
                        }
                        #endregion
                    }
                    Marshal.FreeHGlobal(buffer);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(locker);
                }
            }
        }

        #endregion

        #region 音频控制

        /// <summary>
        ///     开始直播
        /// </summary>
        private bool StartAudio()
        {
            // Returns true at once if already Running, so a repeated Started reply does not reopen
            // the link.
            if (CurrentBroadcastState == BroadcastState.Running)
            {
                return true;
            }

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MasterVolumeSlider.Value = 100;
                }));

                var userId = AuthenticationUser.GetInstance.UserId;
                // A null ActiveRoom throws here and the outer catch returns false.
                var roomId = ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
                // HaveInit is shared with StartHear and GetInstance_NewFrame. initMediaServer runs
                // once, and later calls reuse it.
                if (!AudioManager.HaveInit)
                {
                    AudioManager.initMediaServer();
                    AudioManager.HaveInit = true;
                }


                // When the link fails to open, the state stays as it was, and OnPlayControl then
                // sends Stop.
                if (AudioManager.openMediaLink(ip, port, userId, roomId))
                {
                    // Major version 6 and above use AudioSoundCapture and RTMP. Older systems only
                    // call startSpeaking.
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        try
                        {
                            // With no device chosen yet, the first listed device is taken. An
                            // empty list leaves the choice empty.
                            if (String.IsNullOrEmpty(AudioSoundCapture.SelectAudioDescription))
                            {
                                List<string> audios = AudioSoundCapture.GetAllAudioDevicesNames();
                                if (null != audios && audios.Count > 0)
                                {
                                    AudioSoundCapture.SelectAudioDescription = audios[0];
                                }
                            }

                            rtmpServerObj = IntPtr.Zero;
                            rtmpServerUrl = "rtmp://media.example:19350/live/" + ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;

                            // The stream is created only outside phone mode and only when no
                            // connection is flagged. An existing connection is reused.
                            if(RequestData.GetInstance.BroadcastMode!= BroadcastMode.PhoneMode && !RTMPModHelper.IsContected)
                            {
                                int ret = RTMPModHelper.RTMPMOD_PublishCreate(ref rtmpServerObj, rtmpServerUrl);
                                Console.WriteLine("RTMPMOD_PublishCreate result :" + ret);
                                if (ret != 0)
                                {
                                    Log4Net.GetInstance.Logger.Error("打开推送流失败");
                                    RTMPModHelper.IsContected = false;
                                }
                                else
                                {
                                    RTMPModHelper.IsContected = true;
                                }
                            }

                            AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                            AudioSoundCapture.GetInstance.NewAudioFrameHandler += GetInstance_NewFrame;
                            // The PCM push starts before capture, so the first captured frames
                            // already have a running push.
                            AudioManager.startPushAudioPcm(22050);
                            AudioSoundCapture.GetInstance.Start();
                        }
                        catch (Exception e)
                        {
                            // On a capture failure this falls back to startSpeaking. Running is
                            // still reached below.
                            AudioManager.startSpeaking();

                            Log4Net.GetInstance.Logger.Error("开启音频捕获出错：" + e.Message);
                            Log4Net.GetInstance.Logger.Error("打开音频设备菜单错误：" + e.StackTrace);
                        }
                    }
                    else
                    {
                        AudioManager.startSpeaking();
                    }

                    SwitchToStartStatus();
                    timer.Start();

                    // The state is set last, after the timer starts. Up to here, a second call
                    // would not return early.
                    CurrentBroadcastState = BroadcastState.Running;
                    return true;
                }
                MessageBoxEx.Show("请检查是否已经插上了耳麦，并且设置正确。如果问题还存在，请退出程序重新启动再尝试。", "");
                return false;
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("开启音频出现错误：" + e.Message);
                return false;
            }
        }

        /// <summary>
        ///     开始收听
        /// </summary>
        private bool StartHear()
        {
            // Listener path. Any capture still running is stopped, and openMediaLink gets 0 where
            // StartAudio passes the user id.
            if (CurrentBroadcastState == BroadcastState.Hear)
            {
                return true;
            }

            try
            {
                //如果之前开启了捕获，关闭
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                }

                var roomId = ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
                if (!AudioManager.HaveInit)
                {
                    AudioManager.initMediaServer();
                    AudioManager.HaveInit = true;
                }


                if (AudioManager.openMediaLink(ip, port, 0, roomId))
                {
                    AudioManager.startListen();

                    // Hear is set before the style switch. On failure the state is unchanged and a
                    // message is shown.
                    CurrentBroadcastState = BroadcastState.Hear;

                    SwitchToStartStatus();

                    return true;
                }
                MessageBoxEx.Show("请检查是否已经插上了耳麦，并且设置正确。如果问题还存在，请退出程序重新启动再尝试。", "");
                return false;
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("开启音频出现错误：" + e.Message);

                return false;
            }
        }

        private void StopHear()
        {
            // Acts only in Hear. If stopListen or closeMediaLink throws, the state stays Hear but
            // the button still returns to the play style.
            if (CurrentBroadcastState != BroadcastState.Hear)
            {
                return;
            }

            try
            {
                AudioManager.stopListen();
                AudioManager.closeMediaLink();
                CurrentBroadcastState = BroadcastState.None;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("关闭音频出现错误：" + ex.Message);
            }

            SwitchToPauseStatus();
        }

        /// <summary>
        /// From Pause it only moves to None, because teardown already ran when pausing. From
        /// Running it stops capture, speaking, music, the link and the RTMP stream, and isPause
        /// picks the final state.
        /// </summary>
        public void StopAudio(bool isPause = false)
        {
            if (CurrentBroadcastState == BroadcastState.Pause)
            {
                CurrentBroadcastState = BroadcastState.None;
                return;
            }

            if (CurrentBroadcastState != BroadcastState.Running)
            {
                return;
            }

            try
            {
                // Teardown order: capture, frame handler, speaking, music, media link, then the
                // RTMP stream in PC mode only.
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                }
                // StartAudio attaches it again.
                AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;

                AudioManager.stopSpeaking();
                AudioManager.stopMusicPlay();
                AudioManager.closeMediaLink();

                if(RequestData.GetInstance.BroadcastMode == BroadcastMode.PCMode)
                {
                    if (rtmpServerObj != IntPtr.Zero && RTMPModHelper.IsContected)
                    {
                        // When the delete fails, the handle and the connected flag are kept, so
                        // the next StartAudio reuses the old stream.
                        int ret = RTMPModHelper.RTMPMOD_PublishDelete(rtmpServerObj);
                        if (ret != 0)
                        {
                            Log4Net.GetInstance.Logger.Error("关闭推送流失败");
                        }
                        else
                        {
                            rtmpServerObj = IntPtr.Zero;
                            RTMPModHelper.IsContected = false;
                        }
                    }
                }

                // If anything above throws, this is skipped and the state stays Running.
                CurrentBroadcastState = isPause ? BroadcastState.Pause : BroadcastState.None;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("关闭音频出现错误：" + ex.Message);
            }
            finally
            {
                // Runs even after a failure, so the play style and a stopped timer are always
                // restored.
                SwitchToPauseStatus();
                timer.Stop();
            }
        }

        #endregion

        /// <summary>
        /// Dispose runs first according to the state. Capture and speaking are then stopped
        /// whatever the state was, covering paths that Dispose skips.
        /// </summary>
        private void BroadcastControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Dispose();

            if (null != timerSendCapture)
            {
                timerSendCapture.Stop();
            }

            if (AudioSoundCapture.GetInstance.IsRunning)
            {
                AudioSoundCapture.GetInstance.Stop();
            }

            AudioManager.stopSpeaking();
        }

        private void InviteAnalystButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Modal and owned by the main window, so this handler blocks until the dialog closes.
            var analystManageWindow = new AnalystManageWindow { Owner = Application.Current.MainWindow };
            analystManageWindow.ShowDialog();
        }

        private void MasterVolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The slider value is truncated to int, so 73.6 gives 73. Exceptions are only
                // written to the console.
                MICHelper.setMicVolume(0, (int)MasterVolumeSlider.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #region 背景音乐库
        private void BGMusic_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the background music popup between open and closed.
            if (PopBackGroundMusic.IsOpen == false)
            {
                PopBackGroundMusic.IsOpen = true;
            }
            else
            {
                PopBackGroundMusic.IsOpen = false;
            }
        }

        private void BackgroudMusicPanel_OnCloseEvent(object sender, EventArgs args)
        {
            // The music panel's close event only closes the popup. Playback is not affected here.
            this.PopBackGroundMusic.IsOpen = false;
        }
        #endregion
    }
}
