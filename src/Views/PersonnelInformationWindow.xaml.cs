/*
 * Shows a user's profile for a given id. The id appears at once. On load a worker task fetches the
 * profile and then downloads its head image. The UI thread then shows the nickname and the image,
 * or puts the error message in the nickname field.
 */
using System.Threading.Tasks;
using System.Windows;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Infrastructure.Common;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit.sys_ClassLib;

namespace Talvomex.Views
{
    /// <summary>
    /// Shows a user's profile: head image, nickname and id.
    /// </summary>
    public partial class PersonnelInformationWindow : Window
    {
        private readonly int userId;

        public PersonnelInformationWindow(int userId)
        {
            InitializeComponent();
            this.userId = userId;
            UserIdTextBlock.Text = "ID：" + userId;
        }

        private void PersonnelInformationWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            NickNameTextBlock.Text = "正在获取...";
            // The worker writes this and the continuation reads it. ContinueWith runs only after
            // the task has ended, so the value is set whenever the success branch reads it.
            sys_UsersAnalystsInfo info = null;
            Task.Factory.StartNew(() =>
                {
                    info = sys_UserManager_BLL.get_Sys_AnalystsConfig(new sys_GetUserInfo { UId = userId });
                    return CommonFuntions.GetHeadImageByHttp(info.HeadImg);
                })
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        var message = t.Exception.GetBaseException().Message;
                        Log4Net.GetInstance.Logger.Error("获取个人信息失败：" + message);
                        NickNameTextBlock.Text = "获取个人信息失败：" + message;
                        return;
                    }
                    NickNameTextBlock.Text = info.NickName;
                    HeadImage.Source = t.Result;
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
