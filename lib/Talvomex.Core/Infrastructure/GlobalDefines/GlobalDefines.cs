namespace Talvomex.Infrastructure.GlobalDefines
{
    // The files name one value under several names. Each meaning has one value and the other
    // names alias it, so a switch never holds two labels of one value.

    /// <summary>
    /// The views the shell can load.
    /// </summary>
    public enum ViewType
    {
        // Nothing loaded yet, so the first LoadingView is not taken for a reload.
        None = 0,
        HomeWindow = 1,
        Home = HomeWindow,
        MarketWindow = 2,
        Market = MarketWindow,
        MarketInfoWindow = MarketWindow,
        StockDetail = MarketWindow,
        NewsWindow = 3,
        NewsInfoWindow = NewsWindow,
        BroadcastWindow = 4,
        Room = BroadcastWindow,
        BroadcastDashBoard = BroadcastWindow,
        MicrowaveWindow = 5,
        MicroBroadcast = MicrowaveWindow,
        Microwave = MicrowaveWindow,
        MicroGraphWindow = MicrowaveWindow,
        MessageWindow = 6,
        Notification = MessageWindow,
        ChatRoom = MessageWindow,
        DashboardWindow = 7,
        Personal = DashboardWindow,
        HDBroadcastWindow = 8,
        VideoRoom = HDBroadcastWindow,
        HDBroadcast = HDBroadcastWindow,
        HdBroadcastWindow = HDBroadcastWindow
    }

    /// <summary>
    /// The local broadcast state of the active room.
    /// </summary>
    public enum BroadcastState
    {
        // Not in a broadcast; the text room's Stoped (已结束) is this idle state too.
        None = 0,
        Idle = None,
        Unconnected = None,
        NotInBroadcast = None,
        结束直播 = None,
        Stoped = None,
        已结束 = None,

        // A room was entered, nothing on air.
        Enter = 1,

        // This user hosts a text room on air.
        Running = 2,
        PlayAudio = Running,
        LiveBroadcast = Running,
        Living = Running,
        Broadcast = Running,
        直播中 = Running,

        // This user hosts an HD room on air.
        Speak = 3,
        PlayVideo = Speak,
        ResetLiveBroadcast = Speak,
        Sending = Speak,
        开始直播 = Speak,

        // Listening to another host.
        Hear = 4,
        MonitoringVoice = Hear,
        预告中 = Hear,
        启动听筒 = Hear,

        Pause = 5,
        StopSending = Pause,
        暂停中 = Pause,
        暂停直播 = Pause,

        // A value of its own: Topbar's PlayButton_Click lists None and Stop side by side.
        Stop = 6
    }

    /// <summary>
    /// Broadcast requests (Start, Stop, ExitBroadcast) and the server's answers in "active".
    /// </summary>
    public enum OperateBroadcastType
    {
        OperateInvalid = 0,
        Start = 1,
        OperateBegin = Start,
        Stop = 2,
        OperateEnd = Stop,
        ExitBroadcast = 3,
        Started = 4,
        OperateBeginResponse = Started,
        Paused = 5,
        OperatePause = Paused,
        Stoped = 6,
        OperateEndResponse = Stoped
    }

    /// <summary>
    /// A room's status as RoomMessage.status sends it.
    /// </summary>
    public enum RoomStatus
    {
        Zero = 0,
        Ending = Zero,
        Running = 1,
        HdBroadcasting = Running,
        Pause = 2,
        Pausing = Pause
    }

    /// <summary>
    /// Keys of GlobalData.ServerList.
    /// </summary>
    public enum ServerType
    {
        // The TCP server that pushes notices.
        NoticeServer = 0,
        AudioServer = 1,
        ObsServer = 2
    }

    /// <summary>
    /// What the text room shows its listeners.
    /// </summary>
    public enum BroadcastType
    {
        K线 = 0,
        截屏展示 = 1
    }

    public enum KLinePeriod
    {
        // 0 stands for no period given.
        MinTime = 1,
        DayK = 6
    }

    public static class GlobalDefines
    {
        /// <summary>
        /// LiveRoomInfo.ApplyStatus: the room's HD trial.
        /// </summary>
        public enum HdTrialStatus
        {
            CanTry = 0,
            Trying = 1,
            Invalid = 2,
            normal = 3
        }
    }
}
