/*
 * About dialog that binds to itself so the XAML can show AppVersion. It closes on OK and opens the
 * vendor site when the hyperlink is clicked.
 */
using System.Reflection;
using System.Windows;
using System.Diagnostics;

namespace Talvomex.Views
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();

            this.DataContext = this;
        }

        public string AppVersion
        {
            get
            {
                // Reads the version from a file named Talvomex.exe, resolved against the current
                // working directory, and reads it again on every get.
                string version = AssemblyName.GetAssemblyName("Talvomex.exe").Version.ToString();
                return version;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor-site.example/");
        }
    }
}
