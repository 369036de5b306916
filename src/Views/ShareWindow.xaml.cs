using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Talvomex.Infrastructure.Common;

namespace Talvomex.Views
{
    /// <summary>
    /// Shows a micro broadcast's title, thumbnail and address, and copies the address to share it.
    /// </summary>
    public partial class ShareWindow : Window
    {
        public ShareWindow()
        {
            InitializeComponent();
        }

        public string Txt { get; set; }

        public string Desc { get; set; }

        /// <summary>
        /// The video path as the backend stores it, served under CommCli.SysMicroVideo.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The thumbnail path as the backend stores it.
        /// </summary>
        public string Pic { get; set; }

        private void ShareWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            TxtTextBlock.Text = Txt;
            // The description is shown only when it adds to the title.
            DescTextBlock.Text = Desc == Txt ? string.Empty : Desc;
            UrlTextBox.Text = CommCli.SysMicroVideo + Url;
            if (!string.IsNullOrEmpty(Pic))
            {
                PicImage.Source = new BitmapImage(new Uri(CommCli.SysMicroVideo + Pic));
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Txt + " " + UrlTextBox.Text);
            Close();
        }
    }
}
