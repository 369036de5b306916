using System.Reflection;
using System.Windows.Controls;

namespace Talvomex.Views
{
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Sets the Silent property of the browser's ActiveX object, which turns the script error
        /// dialogs off or on. The object exists once the browser has navigated.
        /// </summary>
        public static void SuppressScriptErrors(this WebBrowser webBrowser, bool hide)
        {
            var field = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            var activeX = field == null ? null : field.GetValue(webBrowser);
            if (activeX == null)
            {
                return;
            }
            activeX.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] { hide });
        }
    }
}
