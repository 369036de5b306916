// Stand-in for the native RTMP publishing module of the text room. It keeps the open publish
// handles and their URLs and answers success (0) for every handle it created.
using System;
using System.Collections.Generic;

namespace Talvomex.Audio
{
    public static class RTMPModHelper
    {
        private static readonly Dictionary<IntPtr, string> publishes = new Dictionary<IntPtr, string>();
        private static int lastHandle;

        public static bool IsContected { get; set; }

        public static int RTMPMOD_PublishCreate(ref IntPtr handle, string url)
        {
            lock (publishes)
            {
                handle = new IntPtr(++lastHandle);
                publishes[handle] = url;
            }
            return 0;
        }

        public static int RTMPMOD_PublishSendAudio(IntPtr handle, IntPtr buffer, int length, int sampleRate, int channels)
        {
            lock (publishes)
            {
                return publishes.ContainsKey(handle) ? 0 : -1;
            }
        }

        public static int RTMPMOD_PublishDelete(IntPtr handle)
        {
            lock (publishes)
            {
                return publishes.Remove(handle) ? 0 : -1;
            }
        }
    }
}
