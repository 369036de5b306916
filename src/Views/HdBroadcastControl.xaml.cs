/*
 * Runs a live-broadcast panel that moves between None, Speak, Hear and Pause states. Button clicks
 * only send start and stop requests through the shared RequestData singleton. The server's replies
 * then drive the state: OnPlayControl handles live operate replies, and
 * InitRoomStatus/OnGetRoomInfo handle a room snapshot. While in Speak, frames from the shared
 * AudioSoundCapture are drawn on a spectrum display and copied onto the shared RTMP packet queue.
 * Each state change is copied into BroadcastInfo and raised through ManageBroadcastStateHandler.
 * Most control updates are queued with Dispatcher.BeginInvoke.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Csharp.Native;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.ViewModels;
using WPFSoundVisualizationLib;

namespace Talvomex.Views
{
    /// <summary>
    ///     HdBroadcastControl.xaml 的交互逻辑
    /// </summary>
    public partial class HdBroadcastControl : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and set as DataContext; InitStatus writes the room's
        /// praise count into it.
        /// </summary>
        private readonly BroadcastControlViewModel broadcastControlViewModel;
        private IntPtr rtmpServer;
        /// <summary>
        /// Filled from the ObsServer entry of GlobalData.ServerList; if parsing fails, ip and port
        /// keep their defaults (null and 0).
        /// </summary>
        private readonly string ip;
        private readonly int port;
        /// <summary>
        /// Backing field for CurrentBroadcastState and written only through that property, so
        /// BroadcastInfo always holds the same value.
        /// </summary>
        private BroadcastState broadcastState;
        /// <summary>
        /// Counts how many times InitStatus has reached its default branch; when the old value is
        /// 1, that branch raises the None event twice.
        /// </summary>
        private int count;
        /// <summary>
        /// Taken by GetInstance_NewFrame around the enqueue, before GlobalData.RtmpLocker, so
        /// frames from this control are queued one at a time.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Seconds shown by DispatcherTimer_Tick. Only the Stoped reply resets it, so a Pause
        /// followed by a restart keeps counting from where it stopped.
        /// </summary>
        private long playTime;
        private DispatcherTimer timer;
        private DispatcherTimer timerSendCapture;

        public HdBroadcastControl()
        {
            InitializeComponent();
            try
            {
                // A value such as "name:8080" gives ip "name" and port 8080. A missing key, a
                // value with no colon or a non-numeric port throws, and only a log line is
                // written.
                var serverStr = GlobalData.ServerList[ServerType.ObsServer];
                var addr = serverStr.Split(':');
                ip = addr[0];
                port = int.Parse(addr[1]);
            }
            catch (Exception)
            {
                Log4Net.GetInstance.Logger.Error("音频的服务器地址有错误。");
            }
            broadcastControlViewModel = new BroadcastControlViewModel();
            DataContext = broadcastControlViewModel;
            // StartAudio calls timer.Start, and a begin response for this user may come without a
            // click here (the top bar's play button), so the timer exists from the start.
            timer = new DispatcherTimer();
            timer.Tick += DispatcherTimer_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
            // Starts the master volume at 100, the same value StartAudio restores when a broadcast
            // begins.
            MasterVolumeSlider.Value = 100;

            SpectrumAnalyzerControl.RegisterSoundPlayer(true);
        }

        /// <summary>
        /// The setter writes only on a real change, so assigning the current state again does
        /// nothing and BroadcastInfo sees only transitions.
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
                }
            }
        }

        /// <summary>
        /// Ends whatever role is active. A listener only stops hearing locally. A speaker stops
        /// capture and asks the server to stop. A paused speaker only sends the stop request. In
        /// every case the state ends at None.
        /// </summary>
        public void Dispose()
        {
            if (CurrentBroadcastState == BroadcastState.Hear)
            {
                StopHear();
            }
            else if (CurrentBroadcastState == BroadcastState.Speak)
            {
                StopAudio(false);
                // Like every stop request in this class, it passes BroadcastMode.PCMode, even when
                // the broadcast was started with BroadcastMode.Hd.
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }
            else if(CurrentBroadcastState == BroadcastState.Pause)
            {
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }
            CurrentBroadcastState = BroadcastState.None;
        }

        public event EventHandler<GenericEventArgs<BroadcastState>> ManageBroadcastStateHandler;

        private void OnManageBroadcastStateHandler(GenericEventArgs<BroadcastState> e)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null handler to invoke.
            var handler = ManageBroadcastStateHandler;
            if (handler != null) handler(this, e);
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            playTime++;
            // Seconds are turned into DateTime ticks counted from year 1. For example, 3725
            // becomes 01:02:05 on day 1, and the text is "1" + ":02:05" = "1:02:05".
            var date = new DateTime(playTime*TimeSpan.TicksPerSecond);
            // Hours come from (Day - 1) * 24 + Hour, so time past one day keeps counting up: 90000
            // seconds is day 2, hour 1, which shows as 25:00:00.
            PlayTimeTextBlock.Text = Convert.ToString((date.Day - 1)*24 + date.Hour)
                                     + String.Format("{0::mm:ss}", date);
        }

        /// <summary>
        /// Sends requests only; the state itself changes when the server's reply reaches
        /// OnPlayControl. From None the user confirms first. None and Pause send Start in Hd mode.
        /// Speak asks before sending Stop.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentBroadcastState == BroadcastState.None)
            {
                var result = MessageBoxEx.Show(Application.Current.MainWindow, "确定要开始直播吗?",
                                               "示例直播",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }
            if (CurrentBroadcastState == BroadcastState.None || CurrentBroadcastState == BroadcastState.Pause)
            {
                // Stores the mode on the shared RequestData instance before the Start request goes
                // out.
                RequestData.GetInstance.BroadcastMode = BroadcastMode.Hd;
                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Start, BroadcastMode.Hd);
            }
            else if (CurrentBroadcastState == BroadcastState.Speak)
            {
                var result = MessageBoxEx.Show(Application.Current.MainWindow, "确定要停止直播吗?", "示例直播",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
                if (result != MessageBoxResult.OK)
                {
                    return;
                }
                // Detaching here means no frames are drawn or queued while the stop reply is
                // pending. Capture itself keeps running until StopAudio handles the Stoped reply.
                AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;

                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
            }
        }

        /// <summary>
        /// Sends Stop from any state other than None, including Hear and Pause, after confirmation;
        /// local cleanup waits for the reply.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentBroadcastState == BroadcastState.None)
            {
                MessageBoxEx.Show("直播并没有开始，不需要停止。", String.Empty);
                return;
            }
            var result = MessageBoxEx.Show("确定要停止直播吗?", "示例直播",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
        }

        public void OnPlayControl(object sender, PlayControlDataEventArgs e)
        {
            var operateData = e.OperateData;
            // A non-zero code shows the server's message and changes nothing locally.
            if (operateData.Code != 0)
            {
                MessageBoxEx.Show(operateData.Msg, String.Empty);
                Log4Net.GetInstance.Logger.Error(operateData.Msg);
                return;
            }
            // Replies for any room other than the active one are dropped, as are all replies when
            // no room is active.
            if (ActiveRoomInfo.GetInstance.ActiveRoom == null ||
                ActiveRoomInfo.GetInstance.ActiveRoom.RoomId != operateData.RoomNumber)
            {
                Log4Net.GetInstance.Logger.Error("没有记录当前房间的信息。");
                return;
            }
            // Deserialization and the user check run before the try, so a failure there reaches
            // the caller rather than the log below.
            var responseOperateLive =
                HandleJson.DeserializeJson<ResponseOperateLive>(operateData.Json); //解析返回的数据
            var isMe = AuthenticationUser.GetInstance.UserId == responseOperateLive.operatorId; //判断操作数据的用户是否是自己
            try
            {
                // The reply's active field decides the case, and isMe picks between the speaker
                // path (this user operated) and the listener path.
                switch ((OperateBroadcastType) responseOperateLive.active)
                {
                    case OperateBroadcastType.Started:
                        if (isMe) //如果是自己操作的，直播状态，表示开启了直播
                        {
                            // If capture cannot start, a Stop is sent at once so the room does not
                            // stay in a started broadcast with no audio.
                            if (!StartAudio())
                            {
                                RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        PlayButton.ToolTip = "停止";
                                        PlayButton.IsSelected = true;
                                        MasterVolumeSlider.IsEnabled = true;
                                        AudioChannelBtn.IsEnabled = true;
                                    }));
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Speak));
                            }
                        }
                        else //如果不是自己操作的
                        {
                            // Another user is broadcasting, so this user's play, volume and device
                            // controls are disabled before switching to listening.
                            Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.IsEnabled = false;
                                    MasterVolumeSlider.IsEnabled = false;
                                    AudioChannelBtn.IsEnabled = false;
                                }));
                            if (StartHear())
                            {
                                Dispatcher.BeginInvoke(new Action(() => PlayButton.ToolTip = "正在直播中…"));
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Hear));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() => PlayButton.ToolTip = "音频初始化失败，无法接收直播数据"));
                            }
                        }
                        break;
                    case OperateBroadcastType.Paused:
                        // Raised before local cleanup, for both the speaker and the listeners.
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Pause));
                        if (isMe) //如果是自己操作的
                        {
                            // StopAudio(true) leaves the state at Pause. A later click then sends
                            // Start again, and Dispose still sends Stop.
                            StopAudio(true);
                            Dispatcher.BeginInvoke(new Action(() => PlayButton.ToolTip = "开始直播"));
                        }
                        else //如果不是自己操作的
                        {
                            StopHear();
                            Dispatcher.BeginInvoke(new Action(() => PlayButton.ToolTip = "等待开始直播"));
                        }
                        break;
                    case OperateBroadcastType.Stoped:
                        // Raised for every user before local cleanup, and the timer count is reset
                        // whoever stopped.
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));
                        //如果是心跳即时没有恢复，在这还需要将时间重置。
                        playTime = 0;
                        if (isMe) //如果是自己操作的
                        {
                            // Default isPause false, so a speaker goes to None; a paused speaker
                            // also goes to None through StopAudio's Pause branch.
                            StopAudio();
                        }
                        else //如果不是自己操作的
                        {
                            StopHear();
                        }
                        // Puts every control back to its idle state, including the time text that
                        // DispatcherTimer_Tick or SetPlayTime had been updating.
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                AudioChannelBtn.IsEnabled = true;
                                MasterVolumeSlider.IsEnabled = true;
                                PlayButton.IsEnabled = true;
                                PlayButton.ToolTip = "开始直播";
                                PlayButton.IsSelected = false;
                                PlayTimeTextBlock.Text = "0:00:00";
                            }));
                        break;
                    case OperateBroadcastType.OperateInvalid:
                        break;
                }
            }
            catch (Exception exception)
            {
                Log4Net.GetInstance.Logger.Error("直播间在直播时发生错误：" + exception.Message);
            }
        }

        /// <summary>
        /// With no snapshot, subscribes and waits for the next room info reply; OnGetRoomInfo
        /// removes itself first, so only one reply is handled per call.
        /// </summary>
        public void InitRoomStatus(RoomMessage roomMessage)
        {
            if (roomMessage == null) //如果直播的时候重新打开，并没有数据。
            {
                //请求一次房间信息。根据返回数据进行对应的设置。
                RequestData.GetInstance.GetRoomInfoHandler += OnGetRoomInfo;
            }
            else
            {
                InitStatus(roomMessage);
            }
        }

        public void OnGetRoomInfo(object sender, RoommessageEventArgs e)
        {
            RequestData.GetInstance.GetRoomInfoHandler -= OnGetRoomInfo;
            RoomMessage roomMessage = e.RoomInfoData;
            // InitStatus sets PlayButton.IsEnabled directly, so the snapshot is applied on the
            // control's dispatcher; its errors are logged there.
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        InitStatus(roomMessage);
                    }
                    catch (Exception exception)
                    {
                        Log4Net.GetInstance.Logger.Error("BroadcastControl::OnGetRoomInfo:: BeginInvoke :" + exception.Message);
                    }
                }));
        }

        /// <summary>
        /// Applies a room snapshot. The play button is enabled only when this user is the lecturer
        /// or no lecturer is set. With no logged-in user the id is -1, which matches no lecturer
        /// id.
        /// </summary>
        private void InitStatus(RoomMessage roomMessage)
        {
            if (roomMessage != null)
            {
                var enabled = false;
                var userId = AuthenticationUser.GetInstance.User != null
                                 ? AuthenticationUser.GetInstance.UserId
                                 : -1;
                //如果是主播自己的直播，则是可以其他状态进行直播处理的。
                var isme = userId == roomMessage.curr_lecturer;
                if (isme || roomMessage.curr_lecturer == 0)
                {
                    enabled = true;
                }
                // Reopening a room this user was broadcasting in ends that broadcast. Its status
                // is then treated as Ending, so the default branch below resets the controls.
                if (isme) //如果当前是自己的直播，则结束直播。
                {
                    RequestData.GetInstance.OperateBroadcast(OperateBroadcastType.Stop, BroadcastMode.PCMode);
                }
                // For example, lecturer 42 with user 7 and status Running keeps Running. Lecturer
                // 0, or lecturer equal to the user, becomes Ending.
                var status = roomMessage.curr_lecturer == 0 || isme
                                 ? (int) RoomStatus.Ending
                                 : roomMessage.status;
                switch ((RoomStatus) status)
                {
                    case RoomStatus.Running:
                        // Only Hd broadcasts are heard inside this control; any other mode
                        // disables everything and the tooltip points the user elsewhere.
                        if (roomMessage.mode == (int) BroadcastMode.Hd) //超清直播模式
                        {
                            if (StartHear())
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        PlayButton.ToolTip = "正在超清直播中…";
                                        AudioChannelBtn.IsEnabled = false;
                                        MasterVolumeSlider.IsEnabled = false;
                                    }));
                                OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Hear));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() => PlayButton.ToolTip = "音频初始化失败，无法接收直播数据"));
                            }
                        }
                        else //普通直播模式
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    PlayButton.IsEnabled = false;
                                    AudioChannelBtn.IsEnabled = false;
                                    MasterVolumeSlider.IsEnabled = false;
                                    PlayButton.ToolTip = "正在普通视频直播中，请返回主页面进入普通直播房间。";
                                }));
                        }
                        break;
                    case RoomStatus.Pause:
                        // StopHear acts only from Hear, so a control that was never listening just
                        // gets its tooltip and controls updated.
                        StopHear();
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.ToolTip = "等待开始直播";
                                AudioChannelBtn.IsEnabled = true;
                                MasterVolumeSlider.IsEnabled = true;
                            }));
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.Pause));
                        break;
                    default:
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                PlayButton.ToolTip = "开始直播";
                                AudioChannelBtn.IsEnabled = true;
                                MasterVolumeSlider.IsEnabled = true;
                            }));
                        if (count++ == 1)
                        {
                            OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));
                        }
                        OnManageBroadcastStateHandler(new GenericEventArgs<BroadcastState>(BroadcastState.None));
                        break;
                }
                // Runs before the queued updates above. Where both set IsEnabled (the non-Hd
                // Running case), the queued false is the one that stays.
                PlayButton.IsEnabled = enabled;
                if (broadcastControlViewModel != null)
                {
                    broadcastControlViewModel.PraiseCount = roomMessage.praises;
                }
            }
        }

        /// <summary>
        /// Only listeners take their time from the server's room-time messages, and only for the
        /// active room; the text is shown as received.
        /// </summary>
        public void SetPlayTime(object sender, BroadcastRoomTimeInfoEventArgs e)
        {
            if (CurrentBroadcastState != BroadcastState.Hear)
                return; //在超清直播模式下，主播就不用去管理数据了，只有主播处于直播模式下的听众才会保留时间。
            if (ActiveRoomInfo.GetInstance.ActiveRoom == null)
            {
                Log4Net.GetInstance.Logger.Error("没有记录当前房间的信息。");
                return;
            }
            if (ActiveRoomInfo.GetInstance.ActiveRoom.RoomId != e.Data.RoomId)
                return;
            Dispatcher.BeginInvoke(new Action(() => PlayTimeTextBlock.Text = e.Data.Time));
        }


        /// <summary>
        /// Button style for a running broadcast, where the next click stops; SwitchToPauseStatus
        /// and SwitchToStopStatus both show the play style.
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
        //显示音频通道菜单
        private void AudioChanelChangeButton_MouseClick(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on each click, so the old items' handlers are removed first to
            // drop references to them.
            foreach (var obj in AudioChanelMenu.Items)
            {
                var menuItem = obj as MenuItem;
                if (menuItem != null) menuItem.Click -= menuItem_Click;
            }
            AudioChanelMenu.Items.Clear();
            try
            {
                var audioLists = AudioSoundCapture.GetAllAudioDevicesNames();
                foreach (var audioDescription in audioLists)
                {
                    var mi = new MenuItem { Header = audioDescription };
                    mi.Click += menuItem_Click;
                    // Marks the device that is currently selected, compared by its exact
                    // description text.
                    if (audioDescription == AudioSoundCapture.SelectAudioDescription)
                    {
                        mi.IsChecked = true;
                    }
                    AudioChanelMenu.Items.Add(mi);
                }
                AudioChanelMenu.PlacementTarget = AudioChannelBtn;
                // Opens above the device button, raised by three units.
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
        /// 设置音频设备
        /// </summary>
        private void menuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                AudioSoundCapture.SelectAudioDescription = menuItem.Header.ToString();
                // Device names holding any of the three keywords, compared case-insensitively, get
                // the microphone icon; all others get the generic channel icon.
                if (AudioSoundCapture.SelectAudioDescription.IndexOf("麦克风", StringComparison.OrdinalIgnoreCase) >= 0 ||AudioSoundCapture.SelectAudioDescription.IndexOf("mic", StringComparison.OrdinalIgnoreCase) >= 0 ||AudioSoundCapture.SelectAudioDescription.IndexOf("主声音捕获驱动程序", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AudioChanelImage.Source =new BitmapImage(new Uri("pack://application:,,,/Resources/Images/mic.png"));
                        }));
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AudioChanelImage.Source =new BitmapImage(new Uri("pack://application:,,,/Resources/Images/audiochanelother.png"));
                        }));
                }
                // Outside Speak, the choice is only stored for the next StartAudio.
                if (CurrentBroadcastState != BroadcastState.Speak)
                {
                    return;
                }
                // Running capture is stopped and started again. Otherwise the handler is removed
                // then added, which leaves exactly one subscription, before capture starts.
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                    AudioSoundCapture.GetInstance.Start();
                }
                else
                {
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler += GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.Start();
                }
            }
        }
        public void GetInstance_NewFrame(object sender, AudioFrameArgs e)
        {
            // The queued draw runs later on the UI thread, so it is given its own copy of the
            // frame, taken now, and not the array from the event.
            byte[] datas = (byte[]) e.AudioFrame.Clone();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SpectrumAnalyzerControl.UpdateSpectrumByDatas(
                       datas, 1, datas.Length,22050,SampleFormat.s16);
            }));
            // An unlocked check skips the locks while not connected; it is repeated inside both
            // locks because the connection can change in between.
            if (!TestRtmpH264.IsContected) return;
            lock (locker)
            {
                lock (GlobalData.RtmpLocker)
                {
                    try
                    {
                        if (TestRtmpH264.IsContected)
                        {
                            // The queue gets its own clone, separate from the one for drawing. Its
                            // time is measured from the RTMP start time, not from this control's
                            // timer.
                            var packet = new WaitingForSentPacket()
                                {
                                    IsBitmap = false,
                                    IsAudioFrame = true,
                                    AudioFrame = (byte[])e.AudioFrame.Clone(),
                                    TimeSpan = DateTime.Now - TestRtmpH264.StartDateTime
                                };
                            TestRtmpH264.PacketsQueue.Enqueue(packet);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed enqueue is logged at Debug level and that frame is dropped.
                        Log4Net.GetInstance.Logger.Debug(string.Format("send audio frame Exception: {0}",
                                                                       exception.Message));
                        Log4Net.GetInstance.Logger.Debug(string.Format("send audio frame Exception StackTrace: {0}",
                                                                       exception.StackTrace));
                    }
                }
            }
        }
        //开始音频
        private bool StartAudio()
        {
            // Calling again while already speaking does nothing and reports success.
            if (CurrentBroadcastState == BroadcastState.Speak) return true;
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MasterVolumeSlider.Value = 100;
                    }));
                // Reading ActiveRoom.RoomId throws when no room is active; the outer catch turns
                // that into false.
                long roomId = ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SpectrumAnalyzerControl.Visibility = Visibility.Visible;
                    }));
                // A capture error is logged and StartAudio returns false, so the caller ends the
                // broadcast instead of going on with no audio.
                try
                {
                    // With no device chosen yet, the first listed device is used; if none are
                    // listed, the selection stays empty and Start is still attempted.
                    if (string.IsNullOrEmpty(AudioSoundCapture.SelectAudioDescription))
                    {
                        var audioLists = AudioSoundCapture.GetAllAudioDevicesNames();
                        if (audioLists != null && audioLists.Count > 0)
                        {
                            AudioSoundCapture.SelectAudioDescription = audioLists[0];
                        }
                    }
                    // Remove then add keeps a single subscription, so repeated starts do not
                    // deliver each frame twice.
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.NewAudioFrameHandler += GetInstance_NewFrame;
                    AudioSoundCapture.GetInstance.Start();
                }
                catch (Exception ex)
                {
                    Log4Net.GetInstance.Logger.Error("开启音频捕获出错：" + ex.Message);
                    Log4Net.GetInstance.Logger.Error("打开音频设备菜单错误：" + ex.StackTrace);
                    return false;
                }
                // The style, the timer and the Speak state are set only after capture has started.
                SwitchToStartStatus();
                timer.Start();
                CurrentBroadcastState = BroadcastState.Speak;
                return true;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("开启音频出现错误：" + ex.Message);
                return false;
            }
        }

        private bool StartHear()
        {
            // Listeners never capture. Any capture still running is stopped, and the spectrum is
            // hidden.
            if (CurrentBroadcastState == BroadcastState.Hear) return true;
            try
            {
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                }

                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SpectrumAnalyzerControl.Visibility = Visibility.Collapsed;
                    }));
                CurrentBroadcastState = BroadcastState.Hear;
                SwitchToStartStatus();
                return true;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("开启音频出现错误：" + ex.Message);
                return false;
            }
        }

        private void StopHear()
        {
            // Acts only from Hear; it leaves the state at None and shows the play style.
            if (CurrentBroadcastState != BroadcastState.Hear)
                return;
            try
            {
                CurrentBroadcastState = BroadcastState.None;
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("关闭音频出现错误：" + ex.Message);
            }
            SwitchToPauseStatus();
        }

        public void StopAudio(bool isPause = false)
        {
            // A paused speaker has no capture running, so this only moves the state to None.
            if (CurrentBroadcastState == BroadcastState.Pause)
            {
                CurrentBroadcastState = BroadcastState.None;
                return;
            }
            if (CurrentBroadcastState != BroadcastState.Speak)
            {
                return;
            }
            try
            {
                if (AudioSoundCapture.GetInstance.IsRunning)
                {
                    AudioSoundCapture.GetInstance.Stop();
                }
                // StartAudio attaches it again.
                AudioSoundCapture.GetInstance.NewAudioFrameHandler -= GetInstance_NewFrame;
                // Pause keeps the speaker able to resume with a Start click; otherwise the state
                // returns to None.
                CurrentBroadcastState = isPause ? BroadcastState.Pause : BroadcastState.None;
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Draws a buffer of 22050 zero bytes at the live sample rate, so the
                        // display shows silence rather than the last frame.
                        SpectrumAnalyzerControl.UpdateSpectrumByDatas(
                            new byte[22050], 1, 22050, 22050, SampleFormat.s16);
                    }));
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("关闭音频出现错误：" + ex.Message);
            }
            finally
            {
                // Runs even when stopping fails. playTime is kept, and only the Stoped reply
                // resets it.
                SwitchToPauseStatus();
                timer.Stop();
            }
        }

        /// <summary>
        /// After Dispose, any capture still running is stopped whatever the state was.
        /// </summary>
        private void BroadcastControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
            if (timerSendCapture != null)
            {
                timerSendCapture.Stop();
            }
            if (AudioSoundCapture.GetInstance.IsRunning)
            {
                AudioSoundCapture.GetInstance.Stop();
            }
        }

        private void InviteAnalystButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Modal and owned by the main window, so this call blocks until the dialog closes.
            var anchorInvitationWindow = new AnalystManageWindow { Owner = Application.Current.MainWindow };
            anchorInvitationWindow.ShowDialog();
        }

        private void MasterVolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Pushes the slider value, cut to an int, to the microphone volume; errors go only
                // to the console.
                MICHelper.setMicVolume(0, (int)MasterVolumeSlider.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

    }
}
