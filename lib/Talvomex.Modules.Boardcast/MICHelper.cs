using NAudio.CoreAudioApi;

namespace Talvomex.Modules.Boardcast
{
    /// <summary>
    /// Sets the recording level of a capture endpoint.
    /// </summary>
    public static class MICHelper
    {
        /// <summary>
        /// deviceIndex 0 is the default capture endpoint, any other the active capture endpoint of that index;
        /// volume is 0..100.
        /// </summary>
        public static void setMicVolume(int deviceIndex, int volume)
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                MMDevice device = deviceIndex == 0
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                    : enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)[deviceIndex];
                using (device)
                {
                    device.AudioEndpointVolume.MasterVolumeLevelScalar = volume / 100f;
                }
            }
        }
    }
}
