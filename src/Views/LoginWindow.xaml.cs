/*
 * Runs the sign-in window. It preloads remembered credentials and, if auto-login is saved, arms a
 * one-shot timer that starts a login unless the user edits a field or clicks first. Login checks
 * the inputs on the UI thread and calls Authentication on a background task. A continuation then
 * either opens Shell and saves the credentials and checkbox states, or shows the error. Progress
 * and results go to the waiting window as WaitWindowOptionHandler status events, and the checkbox
 * handlers tie auto-login to remember-password.
 */
using System;
using System.Windows;
using Talvomex.Controls;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Modules.Authentication;
using Talvomex.Log.Log4net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace Talvomex.Views
{
    public partial class LoginWindow :Window
    {

        #region construct
        private FindPasswordWindow findPasswordWindow;
        private RegisterWindow registerWindow;
        private Timer timer;
        public LoginWindow(bool isAutoLogin = false)
        {
            InitializeComponent();
            AutoLogin = isAutoLogin;
            try
            {
                var manage = new ManageUserInfo();
                var setup = manage.GetUserSetup();
                // Item1 of the saved setup is the remember-password flag and Item2 the auto-login
                // flag, both stored as text and matched against "true" ignoring case; null or any
                // other value leaves the box unchecked.
                if (setup.Item1 != null && setup.Item1.ToLower() == "true")
                {
                    RememberPasswordCheckBox.IsChecked = true;
                    var userInfo = manage.GetUserInfo();
                    // The boxes are filled before the timer is created, so change handlers that
                    // run here find no timer to cancel.
                    AccountTextBox.Text = userInfo.Item1;
                    PasswordTextBox.Password = userInfo.Item2;
                }
                if (setup.Item2 != null && setup.Item2.ToLower() == "true")
                {
                    AutoLoginCheckBox.IsChecked = true;
                    // Fires once after 2500 ms (an infinite period means no repeat); typing,
                    // clicking login or unloading disposes it first.
                    timer = new Timer(StartLogin, null, 2500, Timeout.Infinite);
                }
                AccountTextBox.Focus();
                GlobalInit.GetServers();
            }
            catch (Exception ex)
            {
                // A failure while reading settings or servers is only logged; the window still
                // opens with whatever was filled in up to that point.
                Log4Net.GetInstance.Logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// Set only from the constructor argument; when false, a saved auto-login setting still
        /// arms the timer, but StartLogin does nothing.
        /// </summary>
        public bool AutoLogin { get; set; }
        /// <summary>
        /// This is the timer callback, so it runs on a thread-pool thread and must marshal onto the
        /// window's dispatcher before it closes other windows or calls Login.
        /// </summary>
        private void StartLogin(object o)
        {
            if (AutoLogin)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (registerWindow != null)
                    {
                        registerWindow.Close();
                    }
                    if (findPasswordWindow != null)
                    {
                        findPasswordWindow.Close();
                    }
                    Login();
                }));
            }
        }
        /// <summary>
        /// The null check lets every cancel path call this repeatedly without error.
        /// </summary>
        private void DestroyTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
        #endregion
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            DestroyTimer();
            // Only the manual path opens the waiting window here; Login reports Completed or
            // Failed to the handler on both paths.
            WaitingWindow.ShowWindow(this, true, "正在登陆...", false, 10);
            // If the server list is still empty, it is fetched again before authenticating.
            if (GlobalData.ServerList.Count == 0)
            {
                GlobalInit.GetServers();
            }
            Login();
        }

        private void Login()
        {
            // Auto-login reaches Login without going through LoginButton_Click, so the timer is
            // also cleared here.
            DestroyTimer();
            var userName = AccountTextBox.Text.Trim();
            var password = PasswordTextBox.Password.Trim();
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                // The Failed status goes to the waiting window before the message box is shown.
                WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Failed, ""));
                MessageBoxEx.Show("用户名或者密码不能为空。", "");
                return;
            }
            var authentication = new Authentication(2);
            var isSucess = false;
            var failInfo = "";
            // Authentication runs off the UI thread, and the captured isSucess and failInfo carry
            // its outcome to the continuation, which reads them only after the task ends.
            var task = new Task(() =>
            {
                try
                {
                    authentication.Login(userName, password);
                    isSucess = true;
                }
                catch (Exception exception)
                {
                    isSucess = false;
                    failInfo = exception.Message;
                }
            });
            // The continuation is started from a UI event without a scheduler, so it runs on the
            // default scheduler, and all control access inside it goes through
            // Dispatcher.BeginInvoke.
            task.ContinueWith(delegate
            {
                if (isSucess)
                {
                    // Market and K-line kind lists are requested on this background thread before
                    // Shell is created.
                    OtherRequestManager.GetAllMarkets();
                    OtherRequestManager.GetKLineKind();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var shell = new Shell();
                        // Shell is made the main window and shown before this window closes, so
                        // the application always has an open window.
                        Application.Current.MainWindow = shell;
                        shell.Show();
                        this.Close();

                        var manageUserInfo = new ManageUserInfo();
                        // Both credentials are saved on every successful login; the constructor
                        // reloads them only when the saved remember flag is "true".
                        manageUserInfo.SaveUserInfo(userName, password);
                        manageUserInfo.SaveUserSetup(RememberPasswordCheckBox.IsChecked, AutoLoginCheckBox.IsChecked);
                    }));
                    // BeginInvoke does not wait, so this Completed status can be raised before
                    // Shell is actually shown.
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Completed, "登录成功."));
                }
                else
                {
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Failed, "登录失败."));
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBoxEx.Show(failInfo, "警告");
                        this.AccountTextBox.Focus();
                        // Re-enables the window and returns focus to the account box so the user
                        // can try again.
                        this.IsEnabled = true;
                    }));
                }
            });
            task.Start();
        }

        private void RememberPasswordCheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            // Auto-login depends on stored credentials, so turning off remember-password also
            // turns off auto-login.
            AutoLoginCheckBox.IsChecked = false;
        }

        private void AutoLoginCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The reverse rule: enabling auto-login forces remember-password on.
            RememberPasswordCheckBox.IsChecked = true;
        }


        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            new RegisterWindow().Show();
            this.Close();
        }

        private void FinePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            new FindPasswordWindow().Show();
            this.Close();
        }

        private void LoginWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            DestroyTimer();
        }

        /// <summary>
        /// Any edit to the account or password cancels a pending auto-login.
        /// </summary>
        private void AccountTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            DestroyTimer();
        }

        private void PasswordTextBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            DestroyTimer();
        }
    }
}
