/*
 * Code-behind for a WPF view that records, plays and shares short videos. Recording opens a
 * capture window and minimizes the main shell; when capture ends, the shell is restored and a
 * completion dialog is shown, and new items from that dialog are added to the list control's view
 * model. Selecting or playing an item builds a URL from its video path, changes the URI parser
 * through reflection so the encoded slashes stay escaped, and then navigates the embedded browser.
 * The view navigates the browser to a local blank page when it loads and when playback stops, and
 * it releases the browser and any open capture window when it unloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Talvomex.Controls.Buttons;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Model.Unit;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    public partial class MicrowaveWindow : UserControl
    {
        #region Fields

        /// <summary>
        /// Bit that is cleared from the URI parser's flags in LeaveDotsAndSlashesEscaped.
        /// </summary>
        private const int UnEscapeDotsAndSlashes = 0x2000000;

        public MicrowaveWindow()
        {
            this.InitializeComponent();
            // Selection events from the list control arrive here, so the current item and the
            // player follow the list.
            this.MyMicroBroadcast.GetMicroBroadcastEvent += GetMicoBroadcast;
            blankUri = new Uri(AppDomain.CurrentDomain.BaseDirectory + @"Resources\Html\Videoblank.html");
        }

        #endregion

        #region Methods
        /// <summary>
        /// 设置录制按钮的状态
        /// </summary>
        /// <param name="isEnable"></param>
        public void SetInitState(bool isEnable = false)
        {
            // The change is queued on the dispatcher, so this method can be called from any
            // thread; the default argument disables recording.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RecordButton.IsEnabled = isEnable;
                if (!isEnable)
                {
                    RecordButton.ToolTip = "由于当前正在直播，录制视频功能已被暂时禁用";
                }
                else
                {
                    this.RecordButton.ToolTip = "开启视频录制";
                }
            }));
        }

        /// <summary>
        /// 打开录制窗口进行录制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void RecordButton_Click(object sender, System.Windows.RoutedEventArgs args)
        {
            // captureWindow is non-null only while a capture is open, so a second click cannot
            // open a second recorder.
            if (captureWindow != null)
            {
                return;
            }
            var shell = System.Windows.Application.Current.MainWindow as Views.Shell;
            captureWindow = new CaptureWindow();
            captureWindow.SetCaptureMode(CaptureMode.Microwave);
            captureWindow.AssignCancelEvent((s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                }));
            });
            captureWindow.AssignCancel += captureWindow_AssignCancel;
            // Alpha 0x01 gives a near-transparent backdrop over the screen area being captured.
            captureWindow.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x01, 0x00, 0x00, 0x00));
            captureWindow.Show();
            if (shell != null)
            {
                // The shell state is saved before minimizing so captureWindow_AssignCancel can
                // restore the same state.
                currentWindowState = shell.WindowState;
                shell.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        ///  录制结束回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void captureWindow_AssignCancel(object sender, GenericEventArgs<CaptureResult> e)
        {
            // The handler unsubscribes first, so it runs once for each capture window.
            captureWindow.AssignCancel -= captureWindow_AssignCancel;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var shell = System.Windows.Application.Current.MainWindow as Shell;
                captureWindow.Close();
                // Clearing the field lets RecordButton_Click open a new capture.
                captureWindow = null;
                
                if (shell != null && e.Data.IsSuccess)
                {
                    shell.Show();
                    shell.WindowState = currentWindowState;

                    // Only the image path is checked here; if it is empty, no completion dialog is
                    // shown and no record is added.
                    if (String.IsNullOrEmpty(e.Data.OutputVideoImgFilePath))
                    {
                        MessageBoxEx.Show("视频文件生成失败，请重新尝试.", "");
                        shell.Activate();
                        return;
                    }
                   
                    //添加微直播记录到数据库,刷新关在本地的列表.
                    recordingCompleted = new RecordingCompleted();
                    recordingCompleted.AnalystId = AuthenticationUser.GetInstance.UserId;
                    recordingCompleted.VideoPath = e.Data.OutputVideoFilePath;
                    recordingCompleted.ImgPath = e.Data.OutputVideoImgFilePath;
                    recordingCompleted.ShowInTaskbar = false;
                    recordingCompleted.Owner = System.Windows.Application.Current.MainWindow;
                    // New records come back through UpdateMicroList; UserControl_Unloaded removes
                    // this subscription.
                    recordingCompleted.UpdateMicroListHandle += UpdateMicroList;
                    recordingCompleted.ShowDialog();
                }
                else
                {
                    if (shell != null)
                    {
                        shell.Show();
                        shell.WindowState = currentWindowState;
                        shell.Activate();
                    }
                    else
                    {
                        System.Windows.Application.Current.MainWindow.Show();
                        System.Windows.Application.Current.MainWindow.Activate();
                    }
                }
            }));
        }

        /// <summary>
        /// 分享当前播放的内容
        /// </summary>
        private void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            // microBroadcast starts as an empty instance and becomes null only when a selection
            // event carries null, in which case sharing does nothing.
            if (microBroadcast == null)
            {
                return;
            }
            var shareWindow = new ShareWindow
            {
                Txt = microBroadcast.Title,
                Desc = microBroadcast.Title,
                Url = microBroadcast.VideoPath,
                Pic = microBroadcast.ImgPath
            };

            var window = Window.GetWindow(this);
            var locationFromScreen = ShareButton.TransformToAncestor(window).Transform(new Point(0, 0));
            locationFromScreen = window.PointToScreen(locationFromScreen);

            // Places the popup above the button with its right edge near the button's right edge;
            // for a 40x30 button at screen (800,600) with margins of 5 and a 300x200 popup, Left =
            // 800+5+40-300-15 = 530.
            shareWindow.Left = locationFromScreen.X + ShareButton.Margin.Right + ShareButton.Width - shareWindow.Width - 15;
            // Using the same example, Top = 600-200-5-30 = 365, which puts the popup above the
            // button.
            shareWindow.Top = locationFromScreen.Y - shareWindow.Height - ShareButton.Margin.Bottom - ShareButton.Height;
            shareWindow.ShowInTaskbar = false;
            shareWindow.Owner = System.Windows.Application.Current.MainWindow;
            shareWindow.ShowDialog();
        }

        /// <summary>
        /// 获取当前选中的微直播，并在VideoPlayerWebBrowser对象中播放.
        /// </summary>
        private void GetMicoBroadcast(object sender, GenericEventArgs<MicroBroadcast> e)
        {
               this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Null is stored as it is, so a cleared selection also turns off sharing.
                    microBroadcast = e.Data;
                    if (microBroadcast!=null)
                    {
                        var videoPath = microBroadcast.VideoPath;
                        // Slashes in the stored path become %2F, so the whole path is one URL
                        // segment; for "a/b.mp4" the result is SysMicroVideo + "a%2Fb.mp4/".
                        videoPath = videoPath.Replace("/","%2F");
                        videoPath = Talvomex.Infrastructure.Common.CommCli.SysMicroVideo + videoPath + "/";
                        Uri uri = new Uri(videoPath);
                        // This must run before Navigate, or the %2F sequences could be turned back
                        // into slashes.
                        LeaveDotsAndSlashesEscaped(uri);
                        VideoPlayerWebBrowser.Navigate(uri);
                    }
                    // The play-time text is cleared even when no item is selected.
                    PlayTimeTextBlock.Text = "";
                }));
        }

        /// <summary>
        /// 避免字符为转译
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string UrlEncode(string str)
        {
            // Writes each UTF-8 byte as "%" plus two lowercase hex digits, so "A" gives "%41", a tab
            // "%09" and "é" gives "%c3%a9".
            var builder = new StringBuilder();
            var bytes = Encoding.UTF8.GetBytes(str);
            for (var index = 0; index < bytes.Length; index++)
            {
                builder.Append("%" + bytes[index].ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Changes the parser object that the Uri holds in its private m_Syntax field, not the Uri
        /// itself. Throws ArgumentNullException for null and MissingFieldException if either
        /// private field cannot be found through reflection.
        /// </summary>
        public void LeaveDotsAndSlashesEscaped(Uri uri)
        {
            #region 避免字符串被编码

            if (uri == null)
                throw new ArgumentNullException("uri");

            var getSyntax = uri.GetType().GetField("m_Syntax", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (getSyntax == null)
                throw new MissingFieldException("'m_Syntax' field not found");

            var uriParser = getSyntax.GetValue(uri);
            var getFlags = typeof(UriParser).GetField("m_Flags", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (getFlags == null)
                throw new MissingFieldException("'m_Flags' field not found");

            var uriSyntaxFlags = getFlags.GetValue(uriParser);

            // Only the UnEscapeDotsAndSlashes bit is removed; all other parser flags are written
            // back unchanged.
            uriSyntaxFlags = (int)uriSyntaxFlags & ~UnEscapeDotsAndSlashes;

            getFlags.SetValue(uriParser, uriSyntaxFlags);
            #endregion
        }

        private void PlayButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Plays the item selected in the list, which may differ from microBroadcast if no
            // selection event has arrived.
            var micro = (MicroBroadcast) MyMicroBroadcast.MicroListViewListView.SelectedItem;
            if (micro!=null)
            {
                var videoPath = micro.VideoPath;
                videoPath = videoPath.Replace("/", "%2F");
                videoPath = Talvomex.Infrastructure.Common.CommCli.SysMicroVideo + videoPath + "/";
                Uri uri = new Uri(videoPath);
                LeaveDotsAndSlashesEscaped(uri);
                VideoPlayerWebBrowser.Navigate(uri);
                // Unlike GetMicoBroadcast, this also makes the browser visible, because
                // StopButton_Click collapses it.
                VideoPlayerWebBrowser.Visibility = Visibility.Visible;
            }
            PlayTimeTextBlock.Text =  "";
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            VideoPlayerWebBrowser.Visibility = Visibility.Collapsed;
            // Loading the blank page stops any video still playing in the hidden browser.
            VideoPlayerWebBrowser.Navigate(blankUri);
            StopButton.Visibility = Visibility.Collapsed;
            PlayTimeTextBlock.Text = "";
        }
        /// <summary>
        /// 增加新的微直播列表到数据集中.并刷新后台列表。
        /// </summary>
        private void UpdateMicroList(object sender, GenericEventArgs<List<MicroBroadcast>> e)
        {
            List<MicroBroadcast> listItem = e.Data;
            if (listItem != null)
            {
                foreach (MicroBroadcast received in listItem)
                {
                    // Each received item is copied field by field before it is queued for the UI
                    // thread.
                    MicroBroadcast item = new MicroBroadcast
                    {
                        Id = received.Id,
                        AnalystId = received.AnalystId,
                        Title = received.Title,
                        ImgPath = received.ImgPath,
                        VideoPath = received.VideoPath,
                        AddTime = received.AddTime
                    };
                    // One dispatcher call is queued for each item, so they are added in the order
                    // they appear in the list.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // If the list control's DataContext is not this view model type, the items
                        // are dropped without any notice.
                        var model = MyMicroBroadcast.DataContext as MyMicroBroadcastControlModel;
                        if (model != null)
                        {
                            model.AddMicrobroadDetail(item);
                        }

                    }));
                }
            }
        }


        private void UserControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Tells the shared waiting indicator to stop once this view has loaded.
            WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Stop, string.Empty));
            VideoPlayerWebBrowser.Navigate(blankUri);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the handler so a dialog still open after unload cannot add to this view's
            // list.
            if (recordingCompleted != null)
            {
                recordingCompleted.UpdateMicroListHandle -= UpdateMicroList;
            }
            if (captureWindow != null)
            {
                captureWindow.Close();
                captureWindow = null;
            }
            // The browser is disposed on every unload.
            VideoPlayerWebBrowser.Dispose();

        }

        /// <summary>
        /// Does the same work as PlayButton_Click, but takes the item from the event data instead
        /// of the list selection, and it runs synchronously instead of through the dispatcher.
        /// </summary>
        private void MyMicroBroadcast_OnGetMicroBroadcastEvent(object sender, GenericEventArgs<MicroBroadcast> e)
        {
            var micro = e.Data;
            if (micro != null)
            {
                var videoPath = micro.VideoPath;
                videoPath = videoPath.Replace("/", "%2F");
                videoPath = Talvomex.Infrastructure.Common.CommCli.SysMicroVideo + videoPath + "/";
                Uri uri = new Uri(videoPath);
                LeaveDotsAndSlashesEscaped(uri);
                VideoPlayerWebBrowser.Navigate(uri);
                VideoPlayerWebBrowser.Visibility = Visibility.Visible;
            }
            PlayTimeTextBlock.Text = "";

        }
        #endregion

        #region Events

        /// <summary>
        /// 录制窗口
        /// </summary>
        private Modules.Graph.CaptureWindow captureWindow;

        /// <summary>
        /// 当前选中的微直播
        /// </summary>
        private MicroBroadcast microBroadcast = new MicroBroadcast();

        /// <summary>
        /// Points to Resources\Html\Videoblank.html under the application base directory and is set
        /// in the constructor.
        /// </summary>
        private Uri blankUri;

        /// <summary>
        /// 主窗口状态
        /// </summary>
        private WindowState currentWindowState;

        /// <summary>
        /// 保存广播完成窗口（用于替换后台的列表）
        /// </summary>
        private RecordingCompleted recordingCompleted;

        #endregion
    }
}
