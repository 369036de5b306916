namespace Talvomex.Infrastructure.GlobalDefines
{
    /// <summary>
    /// The views the shell can load.
    /// </summary>
    public enum ViewType
    {
        // Nothing loaded yet, so the first LoadingView is not taken for a reload.
        None = 0,
        HomeWindow = 1,
        MarketWindow = 2,
        NewsWindow = 3,
        BroadcastWindow = 4,
        MicrowaveWindow = 5,
        MessageWindow = 6,
        DashboardWindow = 7,
        HDBroadcastWindow = 8
    }

    /// <summary>
    /// The local broadcast state of the active room.
    /// </summary>
    public enum BroadcastState
    {
        // Not in a broadcast; the text room's idle state after a stop too.
        None = 0,

        // A room was entered, nothing on air.
        Enter = 1,

        // This user hosts a text room on air.
        Running = 2,

        // This user hosts an HD room on air.
        Speak = 3,

        // Listening to another host.
        Hear = 4,

        Pause = 5,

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
        Stop = 2,
        ExitBroadcast = 3,
        Started = 4,
        Paused = 5,
        Stoped = 6
    }

    /// <summary>
    /// A room's status as RoomMessage.status sends it.
    /// </summary>
    public enum RoomStatus
    {
        Ending = 0,
        Running = 1,
        Pause = 2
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
