namespace Talvomex.Controls.WaitingWindow
{
    /// <summary>
    /// What a waiting window is told: Waiting changes its text, every other status closes it.
    /// </summary>
    public enum WaitingStatus
    {
        Waiting,
        Completed,
        Failed,
        Error,
        Stop,
        Close
    }
}
