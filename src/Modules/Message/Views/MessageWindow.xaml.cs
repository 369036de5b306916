/*
 * Loads the user's messages on a worker thread when the control loads. Then, on the UI thread, it
 * stops the waiting indicator and either fills the list and a status line or logs and shows the
 * failure.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;

namespace Talvomex.Modules.Message.Views
{
    /// <summary>
    /// The user's messages, newest first. Fetching them marks them read.
    /// </summary>
    public partial class MessageWindow : UserControl
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        private void MessageWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The continuation runs through the loading thread's synchronization context, so it
            // may touch StatusTextBlock and MessageListView.
            Task.Factory.StartNew(() => MessageRepesitory.GetInstance.GetMessages())
                .ContinueWith(t =>
                {
                    // The waiting indicator is stopped first, whether or not the fetch failed.
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Stop, string.Empty));
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the task's AggregateException to the innermost
                        // error, and that message is logged and shown.
                        var message = t.Exception.GetBaseException().Message;
                        Log4Net.GetInstance.Logger.Error("获取消息失败：" + message);
                        StatusTextBlock.Text = "获取消息失败：" + message;
                        return;
                    }
                    MessageListView.ItemsSource = t.Result;
                    StatusTextBlock.Text = t.Result.Count == 0 ? "没有消息。" : string.Format("共 {0} 条消息。", t.Result.Count);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
