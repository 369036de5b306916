/*
 * Posts a trial application for the room given at construction on a worker thread, then shows the
 * returned text or the error in ResultTextBlock.
 */
using System.Threading.Tasks;
using System.Windows;
using Talvomex.Log.Log4net;
using Talvomex.Modules.Boardcast;

namespace Talvomex.Views
{
    /// <summary>
    /// Sends the HD trial application for a room and shows the backend's answer.
    /// </summary>
    public partial class ApplyForTrying : Window
    {
        private readonly int roomId;

        public ApplyForTrying(int roomId)
        {
            InitializeComponent();
            this.roomId = roomId;
            Owner = Application.Current.MainWindow;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request runs and after a success, so one click
            // sends one application. Only a failure enables it again.
            ApplyButton.IsEnabled = false;
            ResultTextBlock.Text = "正在提交申请...";
            Task.Factory.StartNew(() => BroadcastRoomApi.ApplyForTrial(roomId))
                .ContinueWith(t =>
                {
                    // The continuation runs on the UI thread, so both outcomes may set the
                    // controls directly.
                    if (t.IsFaulted)
                    {
                        var message = t.Exception.GetBaseException().Message;
                        Log4Net.GetInstance.Logger.Error("申请超清直播试用失败：" + message);
                        ResultTextBlock.Text = "申请失败：" + message;
                        ApplyButton.IsEnabled = true;
                        return;
                    }
                    // On success the backend's reply string is shown as returned.
                    ResultTextBlock.Text = t.Result;
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
