/*
 * Loads the signed-in user's nickname and head image when the view loads and saves the edited
 * values back when Save is clicked. Both calls use the user id read once when the control is
 * built. The load runs on a worker task, and its continuation fills the two text boxes on the UI
 * thread. The load enables the Save button only when it succeeds. Saving runs directly on the UI
 * thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit.sys_ClassLib;
using Talvomex.Modules.User;

namespace Talvomex.Views
{
    /// <summary>
    /// The signed-in user's own profile, edited and saved here. The shell refreshes the top bar
    /// when this view is left.
    /// </summary>
    public partial class DashboardWindow : UserControl
    {
        /// <summary>
        /// The field initializer runs when the control is constructed, so this instance keeps that
        /// id even if the signed-in user changes later.
        /// </summary>
        private readonly int userId = AuthenticationUser.GetInstance.UserId;

        public DashboardWindow()
        {
            InitializeComponent();
            UserIdTextBlock.Text = userId.ToString();
        }

        private void DashboardWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The continuation runs on the UI synchronization context, so it may touch the
            // controls. t.Result is read only after the IsFaulted check, because reading it on a
            // faulted task would throw again.
            Task.Factory.StartNew(() => sys_UserManager_BLL.get_Sys_AnalystsConfig(new sys_GetUserInfo { UId = userId }))
                .ContinueWith(t =>
                {
                    // The wait window is told to stop on both the failure path and the success
                    // path, before the outcome is examined.
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Stop, string.Empty));
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException, so the backend's own
                        // message is the one logged and shown.
                        var message = t.Exception.GetBaseException().Message;
                        Log4Net.GetInstance.Logger.Error("获取个人信息失败：" + message);
                        MessageBoxEx.Show("获取个人信息失败：" + message, "");
                        return;
                    }
                    NickNameTextBox.Text = t.Result.NickName;
                    HeadImgTextBox.Text = t.Result.HeadImg;
                    // Saving is possible only once the profile is known, so nothing is blanked.
                    SaveButton.IsEnabled = true;
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var info = new sys_UsersAnalystsInfo { NickName = NickNameTextBox.Text.Trim(), HeadImg = HeadImgTextBox.Text.Trim() };
            // Only the nickname must be non-empty after trimming; an empty head image is sent as
            // it is.
            if (string.IsNullOrEmpty(info.NickName))
            {
                MessageBoxEx.Show("昵称不能为空。", "");
                return;
            }
            try
            {
                // This call blocks the UI thread until the backend answers. A false result and a
                // thrown exception give different messages, and only the exception is logged.
                var isSaved = sys_UserManager_BLL.set_Sys_AnalystsConfig(userId, info);
                MessageBoxEx.Show(isSaved ? "个人信息已保存。" : "保存个人信息失败，请重新尝试。", "");
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("保存个人信息失败：" + ex.Message);
                MessageBoxEx.Show("保存个人信息失败：" + ex.Message, "");
            }
        }
    }
}
