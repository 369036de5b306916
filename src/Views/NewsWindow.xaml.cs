/*
 * Hosts a WebBrowser that navigates to a fixed news page as soon as it is constructed, and reports
 * problems to the waiting window through WaitWindowOptionHandler. Script errors are suppressed
 * after navigation starts, and the browser is disposed when the control unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;

namespace Talvomex.Views
{
    /// <summary>
    /// Interaction logic for NewsWindow.xaml
    /// </summary>
    public partial class NewsWindow : UserControl
    {
        public NewsWindow()
        {
            InitializeComponent();
            try
            {
                var uri = new Uri("http://www.news-portal.example/news/kx/1/", UriKind.RelativeOrAbsolute);
                // An address that does not parse as absolute is logged and reported as Failed
                // instead of being navigated to.
                if (!uri.IsAbsoluteUri)
                {
                    Log4Net.GetInstance.Logger.Error("咨询的网址错误。");
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Failed, "咨询的网址错误。"));
                    return;
                }
                WebBrowser1.Navigate(uri);
                WebBrowser1.SuppressScriptErrors(true);
            }
            catch (Exception)
            {
                WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Failed, string.Empty));
            }
        }

        private void UserControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Once the control loads, a Failed status with empty text is sent to the waiting
            // window, whether or not the page has finished loading.
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Failed, string.Empty));
        }

        private void NewsWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            WebBrowser1.Dispose();
        }
    }
}
