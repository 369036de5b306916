using System;
using Talvomex.Controls;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Log.Log4net;

namespace Talvomex.Modules.Update
{
    public class Update
    {
        /// <summary>
        /// Compares the program's assembly version with the latest version the backend names and
        /// tells the user which is newer.
        /// </summary>
        public void CheckForUpdate()
        {
            var current = typeof(Update).Assembly.GetName().Version;
            try
            {
                var latest = new Version(OtherRequestManager.GetLatestVersion());
                if (latest > current)
                {
                    MessageBoxEx.Show(string.Format("发现新版本 {0}，当前版本为 {1}，请安装新版本。", latest, current), "检查更新");
                }
                else
                {
                    MessageBoxEx.Show(string.Format("当前版本 {0} 已是最新版本。", current), "检查更新");
                }
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("检查更新失败：" + ex.Message);
                MessageBoxEx.Show("检查更新失败：" + ex.Message, "检查更新");
            }
        }
    }
}
