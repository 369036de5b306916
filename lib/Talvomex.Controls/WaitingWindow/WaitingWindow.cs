using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Talvomex.Infrastructure.EventArg;

namespace Talvomex.Controls.WaitingWindow
{
    /// <summary>
    /// A small window that shows what the program is waiting for. It follows the notices of
    /// WaitWindowOptionHandler: Waiting changes the text, any other status closes it, as does the timeout.
    /// </summary>
    public class WaitingWindow : Window
    {
        private static WaitingWindow current;

        private readonly TextBlock messageText;
        private readonly DispatcherTimer timeoutTimer;
        private Window disabledOwner;
        private bool isClosed;

        private WaitingWindow(Window owner, string text, bool isCenterOwner, int timeout)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            messageText = new TextBlock { Text = text, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center };
            var panel = new StackPanel { Margin = new Thickness(30, 20, 30, 20) };
            panel.Children.Add(messageText);
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 180, Height = 6, Margin = new Thickness(0, 10, 0, 0) });
            Content = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = panel };
            Owner = owner;
            WindowStartupLocation = isCenterOwner && owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            if (timeout > 0)
            {
                timeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeout) };
                timeoutTimer.Tick += (sender, e) => Close();
            }
            WaitWindowOptionHandler.GetInstance.OptionStatusHandler += OnOptionStatus;
        }

        /// <summary>
        /// Shows a waiting window over owner, replacing one that is still open. A modal one disables
        /// owner until it closes. It closes by itself after timeout seconds (none when timeout is 0 or less).
        /// </summary>
        public static void ShowWindow(Window owner, bool isModal, string text, bool isCenterOwner, int timeout = 10)
        {
            if (current != null)
            {
                current.Close();
            }
            current = new WaitingWindow(owner, text, isCenterOwner, timeout);
            if (isModal && owner != null)
            {
                current.disabledOwner = owner;
                owner.IsEnabled = false;
            }
            current.Show();
            if (current.timeoutTimer != null)
            {
                current.timeoutTimer.Start();
            }
        }

        private void OnOptionStatus(object sender, GenericEventArgs<WaitingStatus, string> e)
        {
            // Notices come from any thread; the window is changed on its own.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (isClosed)
                {
                    return;
                }
                if (e.Data1 == WaitingStatus.Waiting)
                {
                    messageText.Text = e.Data2;
                }
                else
                {
                    Close();
                }
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            isClosed = true;
            WaitWindowOptionHandler.GetInstance.OptionStatusHandler -= OnOptionStatus;
            if (timeoutTimer != null)
            {
                timeoutTimer.Stop();
            }
            if (disabledOwner != null)
            {
                disabledOwner.IsEnabled = true;
            }
            if (current == this)
            {
                current = null;
            }
            base.OnClosed(e);
        }
    }
}
