// Stand-in for the native media server link (the audio push and listen module that talks to the
// AudioServer). It keeps the link state, counts the PCM pushed into it and answers success.
using System;
using Talvomex.Log.Log4net;
using Talvomex.Modules.Boardcast;

namespace Talvomex.Audio
{
    public static class AudioManager
    {
        private static string link;
        private static int pushRate;
        private static bool isSpeaking;
        private static bool isListening;
        private static long pushedBytes;

        public static bool HaveInit { get; set; }

        public static void initMediaServer()
        {
            link = null;
        }

        public static bool openMediaLink(string ip, int port, int userId, int roomId)
        {
            link = string.Format("{0}:{1} room {2} user {3}", ip, port, roomId, userId);
            pushedBytes = 0;
            Log4Net.GetInstance.Logger.Info("media link opened: " + link);
            return true;
        }

        public static void closeMediaLink()
        {
            stopPushAudioPcm();
            isSpeaking = false;
            isListening = false;
            Log4Net.GetInstance.Logger.Info(string.Format("media link closed: {0}, {1} bytes pushed", link, pushedBytes));
            link = null;
        }

        public static void startListen()
        {
            isListening = link != null;
        }

        public static void stopListen()
        {
            isListening = false;
        }

        public static void startSpeaking()
        {
            isSpeaking = link != null;
        }

        public static void stopSpeaking()
        {
            isSpeaking = false;
        }

        /// <summary>
        /// Takes PCM at the given rate, from the microphone and from the background music.
        /// </summary>
        public static void startPushAudioPcm(int sampleRate)
        {
            pushRate = sampleRate;
            BackgroudMusicPanel.MusicFrameHandler -= OnMusicFrame;
            BackgroudMusicPanel.MusicFrameHandler += OnMusicFrame;
        }

        public static void stopPushAudioPcm()
        {
            pushRate = 0;
            stopMusicPlay();
        }

        public static void stopMusicPlay()
        {
            BackgroudMusicPanel.MusicFrameHandler -= OnMusicFrame;
        }

        public static void pushAudioPcm(IntPtr buffer, int length)
        {
            if (pushRate > 0 && link != null)
            {
                pushedBytes += length;
            }
        }

        private static void OnMusicFrame(object sender, AudioFrameArgs e)
        {
            if (pushRate > 0 && link != null)
            {
                pushedBytes += e.AudioFrame.Length;
            }
        }
    }
}
