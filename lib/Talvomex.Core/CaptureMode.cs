namespace Talvomex
{
    /// <summary>
    /// What a capture window is for. It lives in the root namespace because MicrowaveWindow
    /// imports System.Windows.Input, whose CaptureMode a using-imported namespace would clash with.
    /// </summary>
    public enum CaptureMode
    {
        // Capture for a live room.
        Broadcast = 0,

        // Recording a micro broadcast video.
        Microwave = 1
    }
}
