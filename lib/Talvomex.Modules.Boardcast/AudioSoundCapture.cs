/*
 * Records the chosen input device through NAudio's WaveInEvent, held in one shared instance. Start
 * finds the device number by product name, opens the device at 22050 Hz 16-bit mono (44100 bytes a
 * second) and begins recording. Each filled buffer is copied into its own array and raised through
 * NewAudioFrameHandler on the capture thread. Stop detaches the handler and asks the device to
 * stop, and the device is disposed once recording has stopped.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace Talvomex.Modules.Boardcast
{
    /// <summary>
    /// One captured frame of 22050 Hz 16-bit mono PCM.
    /// </summary>
    public class AudioFrameArgs : EventArgs
    {
        public AudioFrameArgs(byte[] audioFrame)
        {
            AudioFrame = audioFrame;
        }

        public byte[] AudioFrame { get; private set; }
    }

    /// <summary>
    /// Captures the selected input device as 22050 Hz 16-bit mono frames.
    /// </summary>
    public class AudioSoundCapture
    {
        private static readonly AudioSoundCapture instance = new AudioSoundCapture();

        private WaveInEvent waveIn;

        private AudioSoundCapture()
        {
        }

        public static AudioSoundCapture GetInstance
        {
            get { return instance; }
        }

        /// <summary>
        /// Name of the device to capture; an unknown or empty name captures the first device.
        /// </summary>
        public static string SelectAudioDescription { get; set; }

        public bool IsRunning { get; private set; }

        public event EventHandler<AudioFrameArgs> NewAudioFrameHandler;

        /// <summary>
        /// List positions equal WaveIn device numbers, so an index into this list can serve as
        /// DeviceNumber.
        /// </summary>
        public static List<string> GetAllAudioDevicesNames()
        {
            var names = new List<string>();
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                names.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
            return names;
        }

        public void Start()
        {
            // The IsRunning guard makes a second Start a no-op, so only one device is ever open at
            // a time.
            if (IsRunning)
            {
                return;
            }

            // A null name is turned into the empty string first. A name not in the list gives -1,
            // which Math.Max below turns into device 0.
            int device = GetAllAudioDevicesNames().IndexOf(SelectAudioDescription ?? string.Empty);
            waveIn = new WaveInEvent
            {
                DeviceNumber = Math.Max(device, 0),
                WaveFormat = new WaveFormat(22050, 16, 1)
            };
            waveIn.DataAvailable += OnDataAvailable;
            // The device is released once its capture thread has ended.
            waveIn.RecordingStopped += (s, e) => ((WaveInEvent)s).Dispose();
            waveIn.StartRecording();
            IsRunning = true;
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            // The handler is removed before stopping, so buffers delivered while the device winds
            // down are not raised. The object itself is left for the RecordingStopped handler to
            // dispose.
            IsRunning = false;
            waveIn.DataAvailable -= OnDataAvailable;
            waveIn.StopRecording();
            waveIn = null;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            var handler = NewAudioFrameHandler;
            if (handler != null && e.BytesRecorded > 0)
            {
                // A copy is needed because NAudio fills the same buffer again, and only its first
                // BytesRecorded bytes are valid.
                var frame = new byte[e.BytesRecorded];
                Buffer.BlockCopy(e.Buffer, 0, frame, 0, e.BytesRecorded);
                handler(this, new AudioFrameArgs(frame));
            }
        }
    }
}
