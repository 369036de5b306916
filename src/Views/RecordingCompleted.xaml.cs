/*
 * Collects a title for a finished recording and uploads it. The caller sets AnalystId, VideoPath
 * and ImgPath before showing the window. The upload runs on a worker task, and its continuation on
 * the UI thread either shows the error or raises UpdateMicroListHandle with the returned list and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Talvomex.Controls;
using Talvomex.Ftp;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;

namespace Talvomex.Views
{
    /// <summary>
    /// Asks for the title of a recorded micro broadcast and uploads the video and its thumbnail.
    /// </summary>
    public partial class RecordingCompleted : Window
    {
        public RecordingCompleted()
        {
            InitializeComponent();
        }

        public int AnalystId { get; set; }

        public string VideoPath { get; set; }

        public string ImgPath { get; set; }

        /// <summary>
        /// Raised after the upload with the analyst's whole list from the backend.
        /// </summary>
        public event EventHandler<GenericEventArgs<List<MicroBroadcast>>> UpdateMicroListHandle;

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            var title = TitleTextBox.Text.Trim();
            // An empty or whitespace-only title stops here, before anything is disabled.
            if (string.IsNullOrEmpty(title))
            {
                MessageBoxEx.Show("请输入微直播标题。", "");
                return;
            }
            // The whole window is disabled during the upload, so the button cannot start a second
            // upload; the continuation enables it again on both paths.
            IsEnabled = false;
            Task.Factory.StartNew(() => MacroBroadcastApi.AddMicroBroadcast(AnalystId, title, VideoPath, ImgPath))
                .ContinueWith(t =>
                {
                    IsEnabled = true;
                    if (t.IsFaulted)
                    {
                        var message = t.Exception.GetBaseException().Message;
                        Log4Net.GetInstance.Logger.Error("上传微直播失败：" + message);
                        MessageBoxEx.Show("上传微直播失败：" + message, "");
                        return;
                    }
                    var handler = UpdateMicroListHandle;
                    if (handler != null)
                    {
                        handler(this, new GenericEventArgs<List<MicroBroadcast>>(t.Result));
                    }
                    Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
