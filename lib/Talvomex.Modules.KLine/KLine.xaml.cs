using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;

namespace Talvomex.Modules.KLine
{
    /// <summary>
    /// Candlestick chart of the latest bars that fit its width, scaled to their high and low.
    /// </summary>
    public partial class KLine : UserControl
    {
        // Horizontal room for one bar, in pixels.
        private const double BarStep = 8;

        private readonly List<KLineData> bars = new List<KLineData>();
        private bool leavedWhenLive;

        public KLine()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A period button was pressed: an empty code keeps the current instrument.
        /// </summary>
        public event EventHandler<GenericEventArgs<string, KLinePeriod>> NoticeStock;

        public bool IsInBroadcastRoom { get; set; }

        /// <summary>
        /// Set while the room was left during a live broadcast: bars are kept but not drawn until
        /// it is cleared.
        /// </summary>
        public bool LeavedWhenLive
        {
            get { return leavedWhenLive; }
            set
            {
                leavedWhenLive = value;
                Dispatcher.BeginInvoke(new Action(Redraw));
            }
        }

        /// <summary>
        /// Replaces the bars; callable from any thread.
        /// </summary>
        public void DrawKLine(List<KLineData> data)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bars.Clear();
                if (data != null)
                {
                    bars.AddRange(data);
                }
                Redraw();
            }));
        }

        /// <summary>
        /// A bar of the last bar's time replaces it, a later one is appended; callable from any thread.
        /// </summary>
        public void DrawRealtimeKLine(object sender, KLineDataEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var bar in e.Data)
                {
                    int last = bars.Count - 1;
                    if (last >= 0 && bars[last].Time == bar.Time)
                    {
                        bars[last] = bar;
                    }
                    else if (last < 0 || bar.Time > bars[last].Time)
                    {
                        bars.Add(bar);
                    }
                }
                Redraw();
            }));
        }

        private void Redraw()
        {
            ChartCanvas.Children.Clear();
            double width = ChartCanvas.ActualWidth;
            double height = ChartCanvas.ActualHeight;
            int count = Math.Min(bars.Count, (int)(width / BarStep));
            if (count <= 0 || height <= 0 || (IsInBroadcastRoom && LeavedWhenLive))
            {
                return;
            }

            var shown = bars.GetRange(bars.Count - count, count);
            double max = shown.Max(b => b.High);
            double min = shown.Min(b => b.Low);
            Func<double, double> y = price => max > min ? (max - price) * height / (max - min) : height / 2;

            for (int i = 0; i < count; i++)
            {
                var bar = shown[i];
                // Rising bars red, falling green.
                Brush brush = bar.Close >= bar.Open ? Brushes.Red : Brushes.LimeGreen;
                double center = i * BarStep + BarStep / 2;
                ChartCanvas.Children.Add(new Line { X1 = center, X2 = center, Y1 = y(bar.High), Y2 = y(bar.Low), Stroke = brush });

                var body = new Rectangle
                {
                    Width = BarStep - 2,
                    Height = Math.Max(1, Math.Abs(y(bar.Open) - y(bar.Close))),
                    Fill = brush
                };
                Canvas.SetLeft(body, center - body.Width / 2);
                Canvas.SetTop(body, Math.Min(y(bar.Open), y(bar.Close)));
                ChartCanvas.Children.Add(body);
            }

            AddLabel(max.ToString("F2"), 0);
            AddLabel(min.ToString("F2"), height - 16);
        }

        private void AddLabel(string text, double top)
        {
            var label = new TextBlock { Text = text, Foreground = Brushes.White };
            Canvas.SetTop(label, top);
            ChartCanvas.Children.Add(label);
        }

        private void PeriodButton_Click(object sender, RoutedEventArgs e)
        {
            var handler = NoticeStock;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<string, KLinePeriod>(string.Empty, (KLinePeriod)((Button)sender).Tag));
            }
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Redraw();
        }
    }
}
