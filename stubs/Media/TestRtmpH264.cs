// Stand-in for the native H.264 RTMP publishing module of the HD room. It keeps the publish URL
// and video parameters and answers success (1) while a stream is published.
using System;
using System.Collections.Generic;
using Talvomex.Views;

namespace Talvomex.Modules.Boardcast
{
    public static class TestRtmpH264
    {
        private static string publishUrl;
        private static int videoWidth;
        private static int videoHeight;

        public static bool IsContected { get; set; }

        public static DateTime StartDateTime { get; set; }

        /// <summary>
        /// Frames and audio waiting for the HD room's sender thread; filled, drained and cleared under GlobalData.RtmpLocker.
        /// </summary>
        public static Queue<WaitingForSentPacket> PacketsQueue { get; } = new Queue<WaitingForSentPacket>();

        public static int RTMP_CreatePublish(string url)
        {
            publishUrl = url;
            return 1;
        }

        public static int RTMP_InitVideoParams(int width, int height, int frameRate, int bitRate)
        {
            videoWidth = width;
            videoHeight = height;
            return publishUrl != null ? 1 : 0;
        }

        public static int RTMP_SendScreenCapture(IntPtr data, int stride, int height, uint timestamp)
        {
            return publishUrl != null && height == videoHeight ? 1 : 0;
        }

        public static int RTMP_SendAudioFrame(IntPtr data, int length, int sampleRate, int channels, uint timestamp)
        {
            return publishUrl != null ? 1 : 0;
        }

        public static int RTMP_DeletePublish()
        {
            publishUrl = null;
            return 1;
        }
    }
}
