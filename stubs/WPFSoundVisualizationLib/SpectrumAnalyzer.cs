// Stand-in for WPFSoundVisualizationLib's SpectrumAnalyzer, a library that no package registry serves.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFSoundVisualizationLib
{
    /// <summary>
    /// Draws one bar per frequency band of the last audio frame it was given.
    /// </summary>
    public class SpectrumAnalyzer : Control
    {
        private const int BarCount = 16;
        private const double MinFrequency = 50;
        private const double FloorDecibels = -60;

        private readonly double[] levels = new double[BarCount];
        private object soundPlayer;

        /// <summary>
        /// Keeps the player whose sound is shown; nothing is drawn before one is registered.
        /// </summary>
        public void RegisterSoundPlayer(object player)
        {
            soundPlayer = player;
            InvalidateVisual();
        }

        /// <summary>
        /// Computes the bar heights from a frame of interleaved PCM samples and redraws.
        /// Only signed 16-bit little-endian samples ("s16") are decoded; other formats leave the bars as they are.
        /// </summary>
        public void UpdateSpectrumByDatas(byte[] datas, int channels, int length, int sampleRate, Enum sampleFormat)
        {
            if (sampleFormat.ToString() != "s16")
            {
                return;
            }
            var frameBytes = 2 * channels;
            var samples = new double[Math.Min(length, datas.Length) / frameBytes];
            for (var i = 0; i < samples.Length; i++)
            {
                double sum = 0;
                for (var c = 0; c < channels; c++)
                {
                    sum += BitConverter.ToInt16(datas, i * frameBytes + c * 2);
                }
                samples[i] = sum / channels / 32768.0;
            }
            for (var band = 0; band < BarCount; band++)
            {
                // Bands are spaced logarithmically from MinFrequency up to the Nyquist frequency.
                var frequency = MinFrequency * Math.Pow(sampleRate / 2.0 / MinFrequency, (band + 0.5) / BarCount);
                var amplitude = samples.Length == 0 ? 0 : 2 * Magnitude(samples, frequency / sampleRate) / samples.Length;
                var decibels = 20 * Math.Log10(Math.Max(amplitude, 1e-9));
                levels[band] = Math.Max(0, Math.Min(1, (decibels - FloorDecibels) / -FloorDecibels));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Magnitude of one frequency (cycles per sample) in the samples, by the Goertzel recurrence.
        /// </summary>
        private static double Magnitude(double[] samples, double cycles)
        {
            var coefficient = 2 * Math.Cos(2 * Math.PI * cycles);
            double previous = 0, beforePrevious = 0;
            foreach (var sample in samples)
            {
                var current = sample + coefficient * previous - beforePrevious;
                beforePrevious = previous;
                previous = current;
            }
            var power = previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious;
            return Math.Sqrt(Math.Max(0, power));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (soundPlayer == null)
            {
                return;
            }
            var slot = ActualWidth / BarCount;
            for (var band = 0; band < BarCount; band++)
            {
                var height = levels[band] * ActualHeight;
                drawingContext.DrawRectangle(Foreground, null,
                    new Rect(band * slot + 1, ActualHeight - height, Math.Max(slot - 2, 1), height));
            }
        }
    }
}
