/*
 * Drives a two-step password reset. The code button sends the trimmed phone number with an empty
 * password and code to ask for an SMS code, then starts a one-second timer that keeps the button
 * disabled through a 60-second countdown. The reset button sends the number, the code and the new
 * password together. On success it opens the login window with the number filled in and closes
 * itself. Backend errors arrive as exceptions, and their message is shown.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Modules.Authentication;

namespace Talvomex.Views
{
    /// <summary>
    /// The twin of RegisterWindow: asks for an SMS code, then sets a new password with it.
    /// </summary>
    public partial class FindPasswordWindow : Window
    {
        private DispatcherTimer timer;
        /// <summary>
        /// Seconds left in the countdown. Timer_Tick decrements it before showing it, so the first
        /// label reads 59, and it is reset to 60 when it reaches 0.
        /// </summary>
        private int totalSeconds = 60;

        public FindPasswordWindow()
        {
            InitializeComponent();
        }

        private void GetIdentifyingCode_Click(object sender, RoutedEventArgs e)
        {
            var userName = AccounTextBox.Text.Trim();
            long number;
            // The number must parse as a long, so text with letters or dashes is refused before
            // any backend call.
            if (!long.TryParse(userName, out number))
            {
                MessageBoxEx.Show("请输入正确的手机号码。", "");
                return;
            }
            try
            {
                // An empty password and code only asks the backend to send a code.
                new Authentication(2).ResetPassword(userName, string.Empty, string.Empty);
                GetIdentifyingCode.IsEnabled = false;
                // This constructor starts the timer at once on this window's dispatcher, so ticks
                // run on the UI thread. It is reached only if the request did not throw, so a
                // failed request leaves the button enabled.
                timer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, Timer_Tick, Dispatcher);
            }
            catch (Exception exception)
            {
                MessageBoxEx.Show(exception.Message, "");
            }
        }

        /// <summary>
        /// Counts down from 60 and enables the code button again at 0.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            totalSeconds--;
            if (totalSeconds > 0)
            {
                GetIdentifyingCode.Content = "重新获取验证码(" + totalSeconds + ")";
                return;
            }
            // The timer is stopped and dropped before the button is enabled again, so the next
            // click builds a fresh timer.
            timer.Stop();
            timer = null;
            totalSeconds = 60;
            GetIdentifyingCode.Content = "获取验证码";
            GetIdentifyingCode.IsEnabled = true;
        }

        private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var userName = AccounTextBox.Text.Trim();
            var verificationCode = IdentifyingCodeTextBox.Text.Trim();
            var password = PasswordTextBox.Password.Trim();
            // All three fields must be non-empty after trimming; the number is not parsed here as
            // it is for the code request.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(verificationCode) || string.IsNullOrEmpty(password))
            {
                MessageBoxEx.Show("手机号码、验证码或者新密码不能为空。", "");
                return;
            }
            try
            {
                new Authentication(2).ResetPassword(userName, password, verificationCode);
            }
            catch (Exception exception)
            {
                MessageBoxEx.Show(exception.Message, "");
                // Returning on failure keeps the window open with the entered values, so the user
                // can retry.
                return;
            }
            MessageBoxEx.Show("密码已重置，点击确定将直接跳转到登录界面。", "");
            // The new login window receives the number but an empty password box.
            var loginWindow = new LoginWindow { AccountTextBox = { Text = userName }, PasswordTextBox = { Password = "" } };
            loginWindow.Show();
            Close();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            new LoginWindow().Show();
            Close();
        }
    }
}
