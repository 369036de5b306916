using System.Configuration;
using System.Windows;
using Talvomex.Infrastructure.Common;
using Talvomex.Log.Log4net;
using Talvomex.Views;

namespace Talvomex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
            if (!string.IsNullOrEmpty(apiUrl))
            {
                CommCli.ApiUrl = apiUrl;
            }
            // The first use of the wrapper configures log4net.
            Log4Net.GetInstance.Logger.Info("Start, backend at " + CommCli.ApiUrl);

            // The login window logs in by itself when the user chose automatic login.
            new LoginWindow(true).Show();
        }
    }
}
