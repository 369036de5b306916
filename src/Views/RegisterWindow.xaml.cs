/*
 * Registers an account in two steps on the UI thread. The code button sends Register with only the
 * account number and then locks itself behind a one-second countdown. The register button sends
 * Register again with the password and verification code and, on success, opens a LoginWindow with
 * the account filled in. Any exception from Authentication is shown in a message box and ends that
 * step. The terms checkbox enables and disables the register button.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Modules.Authentication;


namespace Talvomex.Views
{
    public partial class RegisterWindow : Window
    {
        private DispatcherTimer timer;
        /// <summary>
        /// Seconds left in the countdown; it is reset to 60 when the countdown ends.
        /// </summary>
        private int totalSeconds = 60;
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private void GetIdentifyingCode_Click(object sender, RoutedEventArgs e)
        {
            var userName = AccounTextBox.Text.Trim();
            if (string.IsNullOrEmpty(userName))
            {
                MessageBoxEx.Show("用户名不能为空。", "");
                return;
            }
            if (!IsMobileNumber(userName))
            {
                MessageBoxEx.Show("请输入正确的手机号码。", "");
                return;
            }
            var authentication = new Authentication(2);
            try
            {
                // With an empty password and code, this call carries only the account; the
                // countdown starts only if the call does not throw.
                authentication.Register(userName, string.Empty, string.Empty);
                GetIdentifyingCode.IsEnabled = false;
                // This DispatcherTimer constructor starts the timer immediately, ticking every
                // second on the window's dispatcher.
                timer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, dispatcherTimer_Tick, Dispatcher);
            }
            catch (Exception exception)
            {
                MessageBoxEx.Show(exception.Message, "");
            }
        }

        private bool IsMobileNumber(string accountName)
        {
            long result;
            // Accepts any text that parses as a 64-bit integer: for example, 13800000000 passes
            // and 138 0000 fails.
            return long.TryParse(accountName, out result);
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Trace from 60: the first tick shows 59 and the sixtieth shows 0, then the
            // sixty-first stops the timer and restores the button, so it stays disabled for about
            // 61 seconds.
            if (totalSeconds == 0 && timer != null)
            {
                timer.Stop();
                timer = null;
                GetIdentifyingCode.Content = "获取验证码";
                GetIdentifyingCode.IsEnabled = true;
                totalSeconds = 60;
                return;
            }
            totalSeconds--;
            GetIdentifyingCode.Content = "重新获取验证码(" + totalSeconds + ")";
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var userName = AccounTextBox.Text.Trim();
            var verificationCode = IdentifyingCodeTextBox.Text.Trim();
            var password = PasswordTextBox.Password.Trim();
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(verificationCode) || string.IsNullOrEmpty(password))
            {
                MessageBoxEx.Show("用户名、验证码或者密码不能为空。", "");
                return;
            }
            var authentication = new Authentication(2);
            try
            {
                authentication.Register(userName, password, verificationCode);
            }
            catch (Exception exception)
            {
                MessageBoxEx.Show(exception.Message, "");
                return;
            }
            MessageBoxEx.Show("注册成功，点击确定将直接跳转到登录界面。", "");
            // The object initializer runs after the constructor, so it overwrites any remembered
            // credentials with the new account and an empty password; AutoLogin stays false, so a
            // saved auto-login setting cannot log in from here.
            var loginWindow = new LoginWindow { AccountTextBox = { Text = userName }, PasswordTextBox = { Password = "" } };
            loginWindow.Show();
            Close();
        }

        private void ReadTermCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RegisterButton.IsEnabled = true;
        }

        private void ReadTermCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            RegisterButton.IsEnabled = false;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            new LoginWindow().Show();
            Close();
        }
    }
}
