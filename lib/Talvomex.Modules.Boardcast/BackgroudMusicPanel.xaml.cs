/*
 * Plays files from a list the user fills, and taps the played audio for broadcast. A file is
 * decoded with MediaFoundationReader, turned into float samples, downmixed from stereo, resampled
 * to 22050 Hz and converted to 16-bit, so its frames match the microphone format of
 * AudioSoundCapture. WaveOutEvent pulls that audio through MusicTap, which copies each read out to
 * the static MusicFrameHandler while CurrentBroadcastState is Running. Only one player is current
 * in waveOut. The PlaybackStopped handler disposes each player with its reader, and clears waveOut
 * only if that player is still the current one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Talvomex.Infrastructure.GlobalDefines;

namespace Talvomex.Modules.Boardcast
{
    /// <summary>
    /// Background music list: plays a file locally and, while on air, hands it on as
    /// 22050 Hz 16-bit mono frames in place of the microphone.
    /// </summary>
    public partial class BackgroudMusicPanel : UserControl
    {
        private WaveOutEvent waveOut;
        /// <summary>
        /// Volatile so that a write made on one thread, such as a stop from another thread, is seen
        /// by readers of IsPlayingMusic elsewhere.
        /// </summary>
        private volatile bool isPlayingMusic;

        public BackgroudMusicPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Music frames played while on air, taken by the media server link.
        /// </summary>
        public static event EventHandler<AudioFrameArgs> MusicFrameHandler;

        public event EventHandler CloseEvent;

        /// <summary>
        /// Set by the owner. MusicTap reads it on the playback thread for each buffer, so a change
        /// takes effect from the next read.
        /// </summary>
        public BroadcastState CurrentBroadcastState { get; set; }

        public bool IsPlayingMusic
        {
            get { return isPlayingMusic; }
        }

        /// <summary>
        /// Stops the music, or pauses it so that Play resumes it. Callable from any thread.
        /// </summary>
        public void StopPlayBackMusic(bool isPause)
        {
            // The field is read once, so the null check and the Pause or Stop call act on the same
            // player.
            var output = waveOut;
            if (output == null)
            {
                return;
            }

            isPlayingMusic = false;
            if (isPause)
            {
                output.Pause();
            }
            else
            {
                // Stopping raises PlaybackStopped, whose handler disposes the player and its
                // reader. A paused player stays in waveOut, so PlayButton_Click can resume it.
                output.Stop();
            }
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (waveOut != null && waveOut.PlaybackState == PlaybackState.Paused)
            {
                waveOut.Play();
                isPlayingMusic = true;
                return;
            }

            // With no selection the first listed file is played; an empty list does nothing.
            var file = (MusicListBox.SelectedItem ?? MusicListBox.Items.OfType<FileInfo>().FirstOrDefault()) as FileInfo;
            if (file == null)
            {
                return;
            }

            // Example: pressing play for file B while A runs stops A here, and then waveOut
            // becomes B. A's PlaybackStopped arrives later, sees that waveOut is B, and so leaves
            // waveOut and isPlayingMusic alone while still disposing A.
            StopPlayBackMusic(false);
            var reader = new MediaFoundationReader(file.FullName);
            ISampleProvider samples = reader.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2)
            {
                samples = samples.ToMono();
            }
            if (samples.WaveFormat.SampleRate != 22050)
            {
                samples = new WdlResamplingSampleProvider(samples, 22050);
            }

            var output = new WaveOutEvent();
            output.Init(new MusicTap(samples.ToWaveProvider16(), this));
            // Raised on this thread at the end of the file or after a stop.
            output.PlaybackStopped += (s, args) =>
            {
                output.Dispose();
                reader.Dispose();
                if (waveOut == output)
                {
                    waveOut = null;
                    isPlayingMusic = false;
                }
            };
            waveOut = output;
            MusicListBox.SelectedItem = file;
            output.Play();
            isPlayingMusic = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            StopPlayBackMusic(false);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "音乐文件|*.mp3;*.wav;*.wma;*.m4a;*.aac|所有文件|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog() == true)
            {
                foreach (var fileName in dialog.FileNames)
                {
                    // The list does not check for repeats, so a file picked twice appears twice.
                    MusicListBox.Items.Add(new FileInfo(fileName));
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var handler = CloseEvent;
            if (handler != null)
            {
                // Only notifies the owner; nothing here stops the music.
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Passes the played samples through and copies them out as frames while on air.
        /// </summary>
        private class MusicTap : IWaveProvider
        {
            private readonly IWaveProvider source;
            private readonly BackgroudMusicPanel panel;

            public MusicTap(IWaveProvider source, BackgroudMusicPanel panel)
            {
                this.source = source;
                this.panel = panel;
            }

            public WaveFormat WaveFormat
            {
                get { return source.WaveFormat; }
            }

            /// <summary>
            /// WaveOutEvent calls this on its playback thread. The same bytes go to the speakers
            /// and, while on air, to the frame handler, so a frame's size follows the player's
            /// buffer size.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                int read = source.Read(buffer, offset, count);
                var handler = MusicFrameHandler;
                if (read > 0 && handler != null && panel.CurrentBroadcastState == BroadcastState.Running)
                {
                    // A fresh array is needed because the player reuses buffer for its next read.
                    var frame = new byte[read];
                    Buffer.BlockCopy(buffer, offset, frame, 0, read);
                    handler(panel, new AudioFrameArgs(frame));
                }
                return read;
            }
        }
    }
}
