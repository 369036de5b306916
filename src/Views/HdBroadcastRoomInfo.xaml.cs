/*
 * Runs a room's Hd broadcast panel. It opens a screen-capture window and draws a camera picture
 * and two user-chosen overlay images (channel and logo) onto each captured frame. It previews the
 * result, and while the state is Speak in Hd mode it queues frames for a background worker that
 * pushes them through TestRtmpH264. Frames arrive in Player_NewFrame, which shares PacketsQueue
 * with rtmpBackgroundWorker_DoWork under GlobalData.RtmpLocker and shares newCameraImage with the
 * camera callback under locker. OnManageBroadcastState switches between capture, a listening web
 * page, pause and stop. Overlay images are copied into per-user, per-room folders and their paths
 * are kept in ChannelLogo.xml, which the constructor reads and the add and delete handlers
 * rewrite.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Talvomex.Controls.Buttons;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// HdBroadcastRoomInfo.xaml 的交互逻辑
    /// </summary>
    public partial class HdBroadcastRoomInfo : UserControl
    {
        /// <summary>
        /// Non-null only between StartCapture and the cancel or unload handlers. StartCapture
        /// returns early while it is set, so at most one capture window exists at a time.
        /// </summary>
        private CaptureWindow captureWindow;

        /// <summary>
        /// Created once in the constructor and started lazily by the first eligible frame in
        /// Player_NewFrame. IsBusy keeps a second run from starting while one is live.
        /// </summary>
        private BackgroundWorker rtmpBackgroundWorker;
        /// <summary>
        /// Stop request for the worker loop. The cancel handler and the Unloaded handler set it,
        /// and the worker clears the queue and exits at its next iteration. Player_NewFrame resets
        /// it to false right after starting the worker.
        /// </summary>
        private bool isStopRtmpSend;

        private int timespan;

        /// <summary>
        /// Stored by Init and not read anywhere in this class.
        /// </summary>
        private RoomManager roomManager;

        /// <summary>
        /// Main window state saved just before StartCapture minimizes the shell, and restored when
        /// the capture window is cancelled.
        /// </summary>
        private WindowState currentWindowState;

        private bool hasSelectedMusic;

        /// <summary>
        /// Decoded overlays chosen in the two list views. Null means no overlay: an empty
        /// placeholder path was selected, or nothing was selected. Each frame reads them.
        /// </summary>
        private System.Drawing.Bitmap channelBitmap;
        private System.Drawing.Bitmap logoBitmap;
        /// <summary>
        /// False forces SetChannelLogoImageSize to run on the next frame. StartCapture clears it so
        /// the overlay size follows the current capture rectangle.
        /// </summary>
        private bool bInitChannelLogo;
        /// <summary>
        /// One shared size for both overlays. The channel image is drawn at (10,10) and the logo
        /// mirrored 10 pixels from the right edge.
        /// </summary>
        private int channelLogoWidth;
        private int channelLogoHeight;

        /// <summary>
        /// Folders that hold copies of the images the user added. Their paths, not the source
        /// paths, are what the lists and the XML store.
        /// </summary>
        public DirectoryInfo channelDataDirectory;
        public DirectoryInfo logoDataDirectory;

        //频道台标、LOGO配置文件
        public string xmlFilePath;
        //启动摄像头
        private System.Drawing.Bitmap newCameraImage;
        /// <summary>
        /// Set by the capture window's camera toggle. When the camera is turned off, the last
        /// camera frame is released, so Player_NewFrame stops drawing it.
        /// </summary>
        private bool isOpenCamera;
        /// <summary>
        /// Selects where Player_NewFrame draws the 240x180 camera picture, or whether the camera
        /// frame replaces the whole screen frame. StartCapture resets it to 左上角 each time a window
        /// is opened.
        /// </summary>
        private SelectCaptureWindow.CameraPosition cameraPosition;

        /// <summary>
        /// Index 0 of each list is a placeholder with an empty path. Selecting it means no overlay,
        /// and the delete handlers refuse to remove it.
        /// </summary>
        public HdBroadcastRoomInfo()
        {
            InitializeComponent();

            // The worker has no completion handler; it only runs the publish loop until
            // isStopRtmpSend is set.
            rtmpBackgroundWorker = new BackgroundWorker();
            rtmpBackgroundWorker.DoWork += rtmpBackgroundWorker_DoWork;

            //logo图片
            this.LogoImages = new ObservableCollectionEx<LocalImage>();
            // The placeholder must be added before InitChannelLogoImages so that stored images
            // follow it and index 0 always means none.
            this.LogoImages.Add(new LocalImage(string.Empty, "取消Logo"));

            //频道图片
            this.ChannelImages = new ObservableCollectionEx<LocalImage>();
            this.ChannelImages.Add(new LocalImage(string.Empty, "取消台标"));

            // The XAML binds to LogoImages and ChannelImages on this control itself.
            this.DataContext = this;
            this.InitChannelLogoImages();
            // Starting on the placeholder means no overlay until the user picks one.
            ChannelImageListView.SelectedIndex = 0;
            this.LogoImageListView.SelectedIndex = 0;
        }

        /// <summary>
        /// Written by OnManageBroadcastState on the caller's thread before any UI work.
        /// Player_NewFrame reads it so frames are queued for sending only in the Speak state.
        /// </summary>
        private BroadcastState CurrentBroadcastState { get; set; }

        /// <summary>
        /// Refreshes the panel for the active room. Invite and settings are shown only when the
        /// active room exists and its InviterId equals the signed-in user's id; otherwise both are
        /// collapsed.
        /// </summary>
        public void Init(RoomManager roomManager = null)
        {
            CaptureWindowButton.IsSelected = false;

            this.roomManager = roomManager;
            RoomNoticeTextBlock.Text = GetRoomNotice();
            if (ActiveRoomInfo.GetInstance.ActiveRoom != null &&
                ActiveRoomInfo.GetInstance.ActiveRoom.InviterId == AuthenticationUser.GetInstance.UserId)
            {
                InviteButton.Visibility = Visibility.Visible;
                SettingButton.Visibility = Visibility.Visible;
            }
            else
            {
                InviteButton.Visibility = Visibility.Collapsed;
                SettingButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds Data\&lt;UserId&gt;\&lt;RoomId&gt; under the application folder. It creates an
        /// empty ChannelLogo.xml with an &lt;Images&gt; root if none exists, and creates the
        /// ChannelImages and LogImages folders. It then reads every child text under
        /// &lt;ChannelImages&gt; and &lt;LogoImages&gt; as a file path into the lists, adds missing
        /// sections, and saves the file back.
        /// </summary>
        private void InitChannelLogoImages()
        {
            //初始化台标和LOGO
            DirectoryInfo userDirectory =
                new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data\\" + AuthenticationUser.GetInstance.UserId
                                    + "\\" + ActiveRoomInfo.GetInstance.ActiveRoom.RoomId));
            if (!userDirectory.Exists)
            {
                userDirectory.Create();
            }
            xmlFilePath = Path.Combine(userDirectory.FullName, "ChannelLogo.xml");
            // A new file holds only <Images/>, so the section lookups below find nothing and
            // create both sections before the save.
            if (!File.Exists(xmlFilePath))
            {
                XmlDocument document = new XmlDocument();
                XmlElement element = document.CreateElement("Images");
                document.AppendChild(element);
                document.Save(xmlFilePath);
            }

            this.channelDataDirectory = new DirectoryInfo(Path.Combine(userDirectory.FullName,"ChannelImages"));
            if (!channelDataDirectory.Exists)
            {
                channelDataDirectory.Create();
            }

            this.logoDataDirectory = new DirectoryInfo(Path.Combine(userDirectory.FullName,"LogImages"));
            if (!logoDataDirectory.Exists)
            {
                logoDataDirectory.Create();
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFilePath);
            XmlNode root = doc.SelectSingleNode("Images");
            if (root == null)
            {
                XmlElement element = doc.CreateElement("Images");
                doc.AppendChild(element);
            }
            XmlNode channelNode = root.SelectSingleNode("ChannelImages");
            if (channelNode == null)
            {
                XmlElement element = doc.CreateElement("ChannelImages");
                root.AppendChild(element); 
            }
            else
            {
                XmlNodeList xmlNodeList = channelNode.ChildNodes;
                // Each child's text is taken as a full path; the element name is not checked.
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    this.ChannelImages.Add(new LocalImage(xmlNode.InnerText));
                }
            }
            XmlNode logoNode = root.SelectSingleNode("LogoImages");
            if (logoNode == null)
            {
                XmlElement element = doc.CreateElement("LogoImages");
                root.AppendChild(element);
            }
            else
            {
                XmlNodeList xmlNodeList = logoNode.ChildNodes;
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    this.LogoImages.Add(new LocalImage(xmlNode.InnerText));
                }
            }
            // Saved even when nothing changed, so sections created above are persisted for the add
            // handlers.
            doc.Save(xmlFilePath);
        }

        /// <summary>
        /// Turns the active room's notice into one line for the text block. "\r\n" is replaced
        /// first so a Windows line break becomes one space, not two: "a\r\nb" gives "a b". With no
        /// active room the result is empty.
        /// </summary>
        private string GetRoomNotice()
        {
            string contendText = string.Empty;

            if (ActiveRoomInfo.GetInstance.ActiveRoom != null)
            {
                string originalContentText = ActiveRoomInfo.GetInstance.ActiveRoom.NoticeContent;
                contendText = originalContentText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            }

            return contendText;
        }

        /// <summary>
        /// Runs for every captured frame. It works on a clone of the incoming bitmap, and composes
        /// the camera picture when one is present plus the channel and logo overlays. It then hands
        /// a further clone to the RTMP queue when eligible and shows a JPEG of the result in
        /// CaptureWindowImage. The working bitmap is disposed at the end; the queued clone is
        /// disposed by the worker.
        /// </summary>
        private void Player_NewFrame(object sender, ref System.Drawing.Bitmap bitmap)
        {
            System.Drawing.Bitmap newBitmap = (System.Drawing.Bitmap) bitmap.Clone();
            // Computed lazily here because captureWindow.CaptureRectangle is known only once
            // frames arrive.
            if (!this.bInitChannelLogo)
            {
                this.SetChannelLogoImageSize();
            }
            if (newCameraImage != null)
            {
                System.Drawing.Bitmap cameraBitmap;
                // The camera callback may replace and dispose newCameraImage at the same time, so
                // it is cloned under the shared lock and drawn from the private copy.
                lock (locker)
                {
                    cameraBitmap = (System.Drawing.Bitmap) this.newCameraImage.Clone();
                }
                System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(newBitmap);
                canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                canvas.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                switch (cameraPosition)
                {
                    case SelectCaptureWindow.CameraPosition.右上角:
                        // Rotate180FlipX is the same as a vertical flip; each placement case
                        // applies it before drawing.
                        cameraBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                        // Draws the camera at the frame's origin, scaled from its full size into a
                        // 240x180 box.
                        canvas.DrawImage(cameraBitmap, new System.Drawing.Rectangle(0, 0, 240, 180), 0, 0, cameraBitmap.Width,
                            cameraBitmap.Height, System.Drawing.GraphicsUnit.Pixel);
                        break;
                    case SelectCaptureWindow.CameraPosition.左上角:
                        cameraBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                        // Placed one pixel in from the left, with its top at Height-181. For a
                        // 1080-pixel-high frame the box spans y 899 to 1079.
                        canvas.DrawImage(cameraBitmap, new System.Drawing.Rectangle(1, newBitmap.Height - 181, 240, 180));
                        break;
                    case SelectCaptureWindow.CameraPosition.右下角:
                        cameraBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                        // One pixel in from the right and bottom. On 1920x1080 the box starts at
                        // (1679, 899).
                        canvas.DrawImage(cameraBitmap, new System.Drawing.Rectangle(newBitmap.Width - 241, newBitmap.Height - 181,
                            240, 180));
                        break;
                    case SelectCaptureWindow.CameraPosition.左下角:
                        cameraBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                        // One pixel in from the right edge at the top. On a 1920-wide frame it
                        // starts at (1679, 1).
                        canvas.DrawImage(cameraBitmap, new System.Drawing.Rectangle(newBitmap.Width -241, 1,240, 180));
                        break;
                    case SelectCaptureWindow.CameraPosition.独占全屏:
                        // The screen frame and its canvas are released first, since the flipped
                        // camera frame becomes the new working bitmap.
                        canvas.Dispose();
                        newBitmap.Dispose();
                        // In this mode the camera image becomes the whole frame, and the logos
                        // below are drawn on a canvas made on it.
                        cameraBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                       newBitmap = (System.Drawing.Bitmap) cameraBitmap.Clone();   //采用new 摄像头新建背景画布
                        canvas = System.Drawing.Graphics.FromImage(newBitmap);
                        break;
                }
                // Overlays are drawn after the camera, so they sit above it. In 独占全屏 mode they are
                // scaled with the size derived from the capture rectangle, not the camera frame.
                if (this.channelBitmap != null)
                {
                    canvas.DrawImage(this.channelBitmap,
                        new System.Drawing.Rectangle(10, 10, this.channelLogoWidth, this.channelLogoHeight),
                        0, 0, this.channelBitmap.Width, this.channelBitmap.Height, System.Drawing.GraphicsUnit.Pixel);
                }
                if (this.logoBitmap != null)
                {
                    canvas.DrawImage(this.logoBitmap,
                        new System.Drawing.Rectangle(newBitmap.Width - this.channelLogoWidth - 10, 10,
                            this.channelLogoWidth, this.channelLogoHeight),
                        0, 0, this.logoBitmap.Width, this.logoBitmap.Height, System.Drawing.GraphicsUnit.Pixel);
                }
                canvas.Dispose();
                cameraBitmap.Dispose();
            }
            else
            {
                // Without a camera frame only the two overlays are drawn onto the screen frame.
                System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(newBitmap);
                canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                canvas.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                if (this.channelBitmap != null)
                {
                    canvas.DrawImage(this.channelBitmap, new System.Drawing.Rectangle(10,10,this.channelLogoWidth,this.channelLogoHeight),
                        0,0,this.channelBitmap.Width,this.channelBitmap.Height,System.Drawing.GraphicsUnit.Pixel);
                }
                if (this.logoBitmap != null)
                {
                    canvas.DrawImage(this.logoBitmap, new System.Drawing.Rectangle(newBitmap.Width - this.channelLogoWidth - 10, 10, 
                        this.channelLogoWidth, this.channelLogoHeight),
                        0, 0, this.logoBitmap.Width, this.logoBitmap.Height, System.Drawing.GraphicsUnit.Pixel);
                }
                canvas.Dispose();
            }
            try
            {
                // Sending needs an open capture window with IsSequentCapture set, the Speak state
                // and BroadcastMode.Hd. In every other state the frame is only previewed.
                if (this.captureWindow != null && captureWindow.IsSequentCapture
                    && CurrentBroadcastState == BroadcastState.Speak && RequestData.GetInstance.BroadcastMode == BroadcastMode.Hd)
                {
                    // The first eligible frame starts the worker, which sets up the publish
                    // stream. Frames that arrive before it reports a connection are not queued.
                    if(!rtmpBackgroundWorker.IsBusy)
                    {
                        rtmpBackgroundWorker.RunWorkerAsync();
                        this.isStopRtmpSend = false;
                    }
                    // Same lock the worker holds while it dequeues, so Enqueue never runs during a
                    // dequeue or Clear.
                    lock (GlobalData.RtmpLocker)
                    {
                        if (TestRtmpH264.IsContected)
                        {
                            WaitingForSentPacket packet = new WaitingForSentPacket();
                            packet.IsBitmap = true;
                            packet.Bitmap = (System.Drawing.Bitmap) newBitmap.Clone();
                            // Timestamp relative to when the current publish stream was created;
                            // the worker sends it in whole milliseconds.
                            packet.TimeSpan = DateTime.Now - TestRtmpH264.StartDateTime;
                            TestRtmpH264.PacketsQueue.Enqueue(packet);
                        }
                    }
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    newBitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    CurrentImageBytes = memoryStream.ToArray();
                    // Invoke blocks this capture thread until the preview is set, so
                    // CurrentImageBytes is not overwritten by the next frame while the UI decodes
                    // it. OnLoad lets the stream be closed right after.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            using (MemoryStream stream = new MemoryStream(CurrentImageBytes))
                            {
                                this.CaptureWindowImage.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Log4Net.GetInstance.Logger.Error("更新截屏图像错误：" + ex.Message);
                        }
                    }));

                    // Showing the image can wait, so it is queued rather than awaited.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                   {
                       CaptureWindowImage.Visibility = Visibility.Visible;
                   }));
                }
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("发送截屏数据时，发生错误：" + ex.Message);
                Log4Net.GetInstance.Logger.Error("发送截屏数据时，发生错误：" + ex.StackTrace);
            }
            newBitmap.Dispose();
        }

        /// <summary>
        /// Scales the overlay box with the capture area. A 1920x1080 area gives 1920*200/1600 = 240
        /// by 1080*80/900 = 96; integer division drops remainders, so 1366x768 gives 170 by 68.
        /// </summary>
        private void SetChannelLogoImageSize()
        {
            this.bInitChannelLogo = true;
            this.channelLogoWidth =  (this.captureWindow.CaptureRectangle.Width*200/1600);
            this.channelLogoHeight = (this.captureWindow.CaptureRectangle.Height*80/900);
        }

        /// <summary>
        /// Opens the publish stream for the active room. A return of 1 marks the connection up,
        /// restarts the timestamp origin and sets the video parameters for the given size. Any
        /// other value marks it down and logs.
        /// </summary>
        private void InitPublishStream(int videoWidth, int videoHeight)
        {
            int ret = 0;
            ret = TestRtmpH264.RTMP_CreatePublish(
                "rtmp://media.example:19350/live/" + ActiveRoomInfo.GetInstance.ActiveRoom.RoomId.ToString());
            if (ret == 1)
            {
                TestRtmpH264.IsContected = true;
                TestRtmpH264.StartDateTime = DateTime.Now;
                ret = TestRtmpH264.RTMP_InitVideoParams(videoWidth, videoHeight, 13, 1024);
            }
            else
            {
                TestRtmpH264.IsContected = false;
                Log4Net.GetInstance.Logger.Error("超清视频模式创建推送流失败。");
            }
        }
        /// <summary>
        /// Worker body. It opens a fresh publish stream sized to the capture rectangle and then
        /// loops, taking packets from PacketsQueue under GlobalData.RtmpLocker. Bitmap packets go
        /// out as raw 24-bit frames and audio packets as copied byte buffers. It exits when
        /// isStopRtmpSend is set and closes the stream afterwards.
        /// </summary>
        private void rtmpBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Log4Net.GetInstance.Logger.Error("超清视频模式创建推送流线程开始。");
            int ret = 0;
            int videoWidth = this.captureWindow.CaptureRectangle.Width;
            int videoHeight = this.captureWindow.CaptureRectangle.Height;

            // Width and height are made even by dropping one pixel, for example 1365x767 becomes
            // 1364x766. The same size is used for the stream and for every frame sent.
            if (videoWidth % 2 != 0) { videoWidth--; }
            if (videoHeight % 2 != 0) { videoHeight--; }

            // A stream left open by an earlier run is deleted before a new one is created.
            if (TestRtmpH264.IsContected)
            {
                TestRtmpH264.RTMP_DeletePublish();
                TestRtmpH264.IsContected = false;
            }

            Log4Net.GetInstance.Logger.Error("超清视频模式创建推送流开始。");
            // A failed creation is only logged, and the loop still starts; sending then retries
            // creation per frame while disconnected.
            try
            {
                this.InitPublishStream(videoWidth, videoHeight);
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("超清视频模式创建异常：" + ex.Message);
                Log4Net.GetInstance.Logger.Error("超清视频模式创建异常：" + ex.StackTrace);
            }
            Log4Net.GetInstance.Logger.Error("超清视频模式创建推送流完成。");
            while (true)
            {
                lock (GlobalData.RtmpLocker)
                {
                    if (TestRtmpH264.PacketsQueue.Count > 0)
                    {
                        WaitingForSentPacket packet = TestRtmpH264.PacketsQueue.Dequeue();
                        if (packet.IsBitmap)
                        {
                            // Each frame is redrawn at its own resolution onto a 24bpp bitmap of
                            // the even size. Any extra column or row beyond it is cropped, so the
                            // locked buffer matches what the stream was set up for.
                            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(videoWidth, videoHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(bitmap);
                            canvas.DrawImage(packet.Bitmap, 0, 0);
                            canvas.Dispose();

                            System.Drawing.Rectangle lockRect = new System.Drawing.Rectangle(0, 0, videoWidth, videoHeight);
                            // The raw pixel pointer, stride and height go straight to the native
                            // send. The bits stay locked until after the send returns.
                            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(lockRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            IntPtr unmanagedPtr = bitmapData.Scan0;
                            if (TestRtmpH264.IsContected)
                            {
                                ret = TestRtmpH264.RTMP_SendScreenCapture(unmanagedPtr, bitmapData.Stride,
                                    bitmapData.Height, Convert.ToUInt32(packet.TimeSpan.TotalMilliseconds));
                                // A return of 0 marks the connection lost, so the next bitmap
                                // packet taken from the queue tries to reopen the stream instead
                                // of sending.
                                if (ret==0)
                                {
                                    TestRtmpH264.IsContected = false;
                                    Log4Net.GetInstance.Logger.Error("超清视频模式 发送图片失败。");
                                }
                            }
                            else
                            {
                                InitPublishStream(videoWidth, videoHeight);
                            }


                            bitmap.UnlockBits(bitmapData);
                            bitmap.Dispose();
                            packet.Bitmap.Dispose();
                        }
                        else
                        {
                            // The managed audio bytes are copied into unmanaged memory for the
                            // native call. That memory is freed right after the send whatever the
                            // result.
                            IntPtr unmanagePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(packet.AudioFrame.Length);
                            System.Runtime.InteropServices.Marshal.Copy(packet.AudioFrame, 0, unmanagePtr, packet.AudioFrame.Length);
                            ret = TestRtmpH264.RTMP_SendAudioFrame(unmanagePtr, packet.AudioFrame.Length, 22050, 1, Convert.ToUInt32(packet.TimeSpan.TotalMilliseconds));
                            if (ret == 0)
                            {
                                Log4Net.GetInstance.Logger.Debug(string.Format("send audio frame result:{0}", ret));
                            }

                            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagePtr);
                        }
                    }
                    else
                    {
                        // With an empty queue the loop polls every 5 ms, and the lock is let go
                        // meanwhile so that the producers can queue.
                        System.Threading.Monitor.Wait(GlobalData.RtmpLocker, 5);
                    }

                    // Checked on every pass, including after a 5 ms wait. Queued packets are
                    // dropped on stop, not sent.
                    if (this.isStopRtmpSend)
                    {
                        TestRtmpH264.PacketsQueue.Clear();
                        break;
                    }
                }
            }

            // Closes the stream on the way out and marks it down, so the next run and the frame
            // handler see no connection.
            lock (GlobalData.RtmpLocker)
            {
                if (TestRtmpH264.IsContected)
                {
                    TestRtmpH264.RTMP_DeletePublish();
                    TestRtmpH264.IsContected = false;
                }
            }
        }

        /// <summary>
        /// Opens the capture window, or only resets state if one is already open. The overlay size
        /// is recomputed and stale queued packets are cleared in both cases. A new window is wired
        /// to this control's handlers, the main window is minimized, and a cancel handler undoes
        /// all of this.
        /// </summary>
        private void StartCapture()
        {
            this.bInitChannelLogo = false;
            lock (GlobalData.RtmpLocker)
            {
                TestRtmpH264.PacketsQueue.Clear();
            }
            if (captureWindow != null)
            {
                return;
            }

            //隐藏主窗口
            Shell shell = Application.Current.MainWindow as Shell;

            //初始化截屏窗口
            captureWindow = new CaptureWindow();
            // 100 is passed as the window's frame interval.
            captureWindow.CurrentFrameInterval = 100;
            this.cameraPosition = SelectCaptureWindow.CameraPosition.左上角;
            captureWindow.ShowCaptureImage += Player_NewFrame;
            captureWindow.ShowCameraImage += this.captureWindow_ShowCameraImage;
            captureWindow.OpenCameraEvent += this.captureWindow_OpenCameraEvent;
            captureWindow.CameraPositionChangedEvent += this.captureWindow_CameraPositionChangedEvent;
            this.captureWindow.HideShareOnceButton();
            //取消消息处理程序
            EventHandler<GenericEventArgs<CaptureResult>> eventHandler = null;
            eventHandler = (s, e) =>
            {
                // Stops the worker loop first, before any handler is removed.
                this.isStopRtmpSend = true;

                captureWindow.ShowCaptureImage -= Player_NewFrame;
                captureWindow.ShowCameraImage -= this.captureWindow_ShowCameraImage;
                captureWindow.OpenCameraEvent -= this.captureWindow_OpenCameraEvent;
                captureWindow.CameraPositionChangedEvent -= this.captureWindow_CameraPositionChangedEvent;
                captureWindow.Canceled -= eventHandler;


                // Disposal, closing and restoring the shell are queued to the UI thread. The
                // handlers above are already detached, so no new frame or camera image uses what
                // is released here.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (newCameraImage != null)
                        {
                            newCameraImage.Dispose();
                            newCameraImage = null;
                        }
                        //关闭捕获窗口
                        if (captureWindow != null)
                        {
                            captureWindow.Close();
                            captureWindow = null;
                        }

                        //显示主窗口
                        if (shell != null && shell.IsLoaded)
                        {
                            shell.Show();
                            // Restores the state saved in StartCapture, which was taken before
                            // minimizing.
                            shell.WindowState = this.currentWindowState;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4Net.GetInstance.Logger.Error("BroadcastRoomInfo:: StartCapture: " + ex.Message);
                    }

                }));
            };
            captureWindow.AssignCancelEvent(eventHandler);
            captureWindow.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            captureWindow.Activate();
            captureWindow.Show();

            // The state is saved only after the capture window is shown, and only when the main
            // window is a Shell.
            if (shell != null)
            {
                currentWindowState = shell.WindowState;
                shell.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// When the camera is switched off, the last camera frame is disposed and cleared, so the
        /// frame handler falls back to the screen-only path.
        /// </summary>
        private void captureWindow_OpenCameraEvent(object sender, bool IsOpenCamera)
        {
            this.isOpenCamera = IsOpenCamera;
            if (!this.isOpenCamera && newCameraImage!=null)
            {
                newCameraImage.Dispose();
                newCameraImage = null;
            }
        }

        private void captureWindow_CameraPositionChangedEvent(object sender, SelectCaptureWindow.CameraPosition cameraPosition)
        {
            this.cameraPosition = cameraPosition;
        }

        /// <summary>
        /// A clone is kept because the caller's bitmap may change after the event. The frame
        /// handler reads this field on each frame; the clone it replaces is released.
        /// </summary>
        private void captureWindow_ShowCameraImage(object sender, ref System.Drawing.Bitmap image)
        {
            // Uses the same lock as the clone in Player_NewFrame.
            lock (locker)
            {
                if (this.newCameraImage != null)
                {
                    this.newCameraImage.Dispose();
                }
                this.newCameraImage = (System.Drawing.Bitmap)image.Clone();
            }
        }

        /// <summary>
        /// Marks the capture tab as selected and clears the other two, then opens or reuses the
        /// capture window.
        /// </summary>
        private void CaptureWindowButton_Click(object sender, RoutedEventArgs e)
        {
            CaptureWindowButton.IsSelected = true;
            InviteButton.IsSelected = false;
            SettingButton.IsSelected = false;
            StartCapture();
        }


        /// <summary>
        /// Applies a broadcast state change. The state field is written at once, and the window and
        /// browser changes are queued to the UI thread. Speak stops listening and restarts capture,
        /// Hear clears the preview and opens the listening page, Pause pauses capture, and None
        /// stops capture; Pause and None also stop listening.
        /// </summary>
        public void OnManageBroadcastState(object sender, GenericEventArgs<BroadcastState> e)
        {
            this.CurrentBroadcastState = e.Data;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (CurrentBroadcastState)
                {
                    case BroadcastState.Speak:
                        StopHearing();

                        if (captureWindow != null)
                        {
                            captureWindow.RestartCapture();
                        }
                        break;
                    case BroadcastState.Hear:
                        CaptureWindowImage.Source = null;
                        StartHearing();

                        break;
                    case BroadcastState.Pause:
                        if (captureWindow != null)
                        {
                            captureWindow.PauseCapture();
                        }
                        StopHearing();
                        break;

                    case BroadcastState.None:
                        if (captureWindow != null)
                        {
                            captureWindow.StopCapture();
                        }
                        StopHearing();
                        break;
                }
            }));
        }

        /// <summary>
        /// Shows the room's listening page in HdWebBrowser and disables the capture button, so
        /// capture cannot start while listening. A URL that does not parse as absolute is logged
        /// and nothing changes.
        /// </summary>
        private void StartHearing()
        {
            string roomUrl = "http://web.example/jsp/web2/weblive/fullAudio.jsp?roomId="
                + ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
            Uri uri = new Uri(roomUrl, UriKind.RelativeOrAbsolute);
            if (!uri.IsAbsoluteUri)
            {
                Log4Net.GetInstance.Logger.Error("超清直播地址错误。");
                return;
            }
            this.HdWebBrowser.Visibility = Visibility.Visible;
            this.HdWebBrowser.Navigate(uri);
            HdWebBrowser.SuppressScriptErrors(true);
            this.CaptureWindowButton.IsEnabled = false;
        }

        /// <summary>
        /// Re-enables capture, hides the browser and points it at a local blank page under
        /// Resources\Html, so the earlier page stops.
        /// </summary>
        private void StopHearing()
        {
            this.CaptureWindowButton.IsEnabled = true;
            Uri uri = new Uri(AppDomain.CurrentDomain.BaseDirectory +
                                        "Resources\\Html\\Videoblank.html");
            this.HdWebBrowser.Visibility = Visibility.Collapsed;
            this.HdWebBrowser.Navigate(uri);
        }

        /// <summary>
        /// Opens the analyst management window modally, owned by the main window.
        /// </summary>
        private void InviteButton_OnClick(object sender, RoutedEventArgs e)
        {
            AnalystManageWindow analystManageWindow = new AnalystManageWindow
            {
                Owner = Application.Current.MainWindow
            };
            analystManageWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the room settings dialog filled from the user's own room; without one it does
        /// nothing. The result handler is attached before the modal call.
        /// </summary>
        private void SettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            ResponseBroadcastRoomInfo info = Modules.User.ActiveRoomInfo.GetInstance.MyRoom;
            if (info == null)
            {
                return;
            }
            AnalystRoomSettingInfo settingInfo = new AnalystRoomSettingInfo
            {
                AnalystId = AuthenticationUser.GetInstance.UserId,
                HasPassword = info.isOpenPassword,
                Password = info.assistantToken,
                LiveId = info.LiveId,
                Title = info.Title,
                OrginalRoomIco = info.OrgRoomIco,
                ThumbnailRoomIco = info.RoomIco,
                Description = string.Empty,
                Version = "3.0",
                Notice = info.noticeCon
            };
            BroadcastRoomSetting broadcastRoom = new BroadcastRoomSetting(settingInfo);
            broadcastRoom.NotifySettingResult += SettingWindowOnNotifySettingResult;
            if (Application.Current.MainWindow != null)
            {
                broadcastRoom.Owner = Application.Current.MainWindow;
            }
            broadcastRoom.ShowDialog();
        }

        /// <summary>
        /// Detaches itself from the window that raised it. On success it refreshes the notice and
        /// rebuilds the view model for the 我的直播间 entry from MyRoom. It copies that model into both
        /// the list entry and the top bar's SelectedItem.
        /// </summary>
        private void SettingWindowOnNotifySettingResult(object sender, GenericEventArgs<bool> e)
        {
            BroadcastRoomSetting settingWindow = sender as BroadcastRoomSetting;
            if (settingWindow != null)
            {
                settingWindow.NotifySettingResult -= SettingWindowOnNotifySettingResult;
            }

            bool result = e.Data;
            if (result)
            {
                RoomNoticeTextBlock.Text = GetRoomNotice();
                Shell shell = Application.Current.MainWindow as Shell;
                if (shell != null)
                {
                    TopbarViewModel topbarViewModel = shell.Topbar.DataContext as TopbarViewModel;
                    if (topbarViewModel != null)
                    {
                        RoomInfoViewModel roomInfo =
                            topbarViewModel.RoomInfoList.FirstOrDefault(r => r.RoomType == RoomType.我的直播间);
                        if (roomInfo != null)
                        {
                            RoomInfoViewModel info = new RoomInfoViewModel(
                                Modules.Boardcast.BroadcastInfo.GetInstance.GetRoomInfo(ActiveRoomInfo.GetInstance.MyRoom));
                            roomInfo.Clone(info);
                            topbarViewModel.SelectedItem.Clone(info);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the stop flag so the worker exits, then stops and closes any open capture window.
        /// </summary>
        private void BroadcastRoomInfo_OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.isStopRtmpSend = true;

            if (captureWindow != null)
            {
                captureWindow.StopCapture();
                captureWindow.Close();
                captureWindow = null;
            }
        }

        /// <summary>
        /// Copies a chosen image into the logo folder under its own file name, adds it to the list
        /// and appends a &lt;Logo&gt; element with the new path to the XML. If a file with the same
        /// name is already listed, nothing is copied or recorded: picking a second "a.png" returns
        /// early.
        /// </summary>
        private void AddLogoImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddChannelLogoImage addLogoImage = new AddChannelLogoImage();
            addLogoImage.ShowDialog();
            if (addLogoImage.FilePath != string.Empty)
            {
                string newFilePath = this.logoDataDirectory + "\\" + addLogoImage.SafeFileName;
                foreach (LocalImage image in LogoImages)
                {
                    if (image.FilePath == newFilePath)
                        return;
                }

                // Overwrite is allowed, since the path check above already ruled out listed
                // duplicates.
                File.Copy(addLogoImage.FilePath,newFilePath,true);

                this.LogoImages.Add(new LocalImage(newFilePath));

                //添加Xml节点
                XmlDocument doc = new XmlDocument();
                doc.Load(this.xmlFilePath);
                XmlNode root = doc.SelectSingleNode("Images");
                if (root == null)
                {
                    XmlElement element = doc.CreateElement("Images");
                    doc.AppendChild(element);
                }
                XmlNode logoNode = root.SelectSingleNode("LogoImages");
                if (logoNode == null)
                {
                    XmlElement element = doc.CreateElement("LogoImages");
                    root.AppendChild(element);
                }
                // Element text is the copied file's path, which InitChannelLogoImages reads back
                // on the next start.
                XmlElement newXmlElement = doc.CreateElement("Logo");
                newXmlElement.InnerText = newFilePath;
                logoNode.AppendChild(newXmlElement);

                doc.Save(this.xmlFilePath);
            }
        }

        /// <summary>
        /// Removes the selected logo from the list, deletes its copied file and removes every
        /// &lt;Logo&gt; element with that path from the XML. The placeholder's empty path makes it
        /// exempt.
        /// </summary>
        private void DeleteLogoImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.LogoImageListView.SelectedItem != null)
            {
                LocalImage selectedImage = (LocalImage)this.LogoImageListView.SelectedItem;
                if (string.IsNullOrEmpty(selectedImage.FilePath))
                {
                    return;
                }
                this.LogoImages.Remove(selectedImage);
                File.Delete(selectedImage.FilePath);

                // With only the placeholder left, it is reselected so no stale overlay stays
                // chosen.
                if (this.LogoImages.Count == 1)
                {
                    this.LogoImageListView.SelectedIndex = 0;
                }

                //更新配置文件
                XmlDocument doc = new XmlDocument();
                doc.Load(this.xmlFilePath);
                XmlNode root = doc.SelectSingleNode("Images");
                if (root == null)
                {
                    XmlElement element = doc.CreateElement("Images");
                    doc.AppendChild(element);
                }
                XmlNode logoNode = root.SelectSingleNode("LogoImages");
                if (logoNode == null)
                {
                    XmlElement element = doc.CreateElement("LogoImages");
                    doc.AppendChild(element);
                }

                foreach (XmlNode xmlNode in logoNode)
                {

                    XmlElement xmlElement = (XmlElement)xmlNode;
                    if (xmlElement.InnerText == selectedImage.FilePath)
                    {
                        logoNode.RemoveChild(xmlElement);
                    }
                }
                doc.Save(this.xmlFilePath);
            }
        }

        /// <summary>
        /// Channel counterpart of the logo add handler. It copies the file into the channel folder,
        /// checks for duplicates by file name, and appends a &lt;Channel&gt; element under
        /// &lt;ChannelImages&gt;.
        /// </summary>
        private void AddChannelImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddChannelLogoImage addChannelImage = new AddChannelLogoImage();
            addChannelImage.ShowDialog();
            if (addChannelImage.FilePath != string.Empty)
            {
                string newFilePath = this.channelDataDirectory + "\\" + addChannelImage.SafeFileName;
                foreach (LocalImage image in ChannelImages)
                {
                    if (image.FilePath == newFilePath)
                        return;
                }

                File.Copy(addChannelImage.FilePath, newFilePath, true);

                this.ChannelImages.Add(new LocalImage(newFilePath));

                //添加Xml节点
                XmlDocument doc = new XmlDocument();
                doc.Load(this.xmlFilePath);
                XmlNode root = doc.SelectSingleNode("Images");
                if (root == null)
                {
                    XmlElement element = doc.CreateElement("Images");
                    doc.AppendChild(element);
                }
                XmlNode channelNode = root.SelectSingleNode("ChannelImages");
                if (channelNode == null)
                {
                    XmlElement element = doc.CreateElement("ChannelImages");
                    root.AppendChild(element);
                }
                XmlElement newXmlElement = doc.CreateElement("Channel");
                newXmlElement.InnerText = newFilePath;
                channelNode.AppendChild(newXmlElement);

                doc.Save(this.xmlFilePath);
            }
        }

        /// <summary>
        /// Channel counterpart of the logo delete handler. It removes the list entry, the copied
        /// file and the matching XML elements, and falls back to the placeholder when it is the
        /// last entry.
        /// </summary>
        private void DeleteChannelImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.ChannelImageListView.SelectedItem != null)
            {
                LocalImage selectedImage = (LocalImage)this.ChannelImageListView.SelectedItem;
                if (string.IsNullOrEmpty(selectedImage.FilePath))
                {
                    return;
                }
                this.ChannelImages.Remove(selectedImage);
                File.Delete(selectedImage.FilePath);

                if (this.ChannelImages.Count == 1)
                {
                    this.ChannelImageListView.SelectedIndex = 0;
                }

                //更新配置文件
                XmlDocument doc = new XmlDocument();
                doc.Load(this.xmlFilePath);
                XmlNode root = doc.SelectSingleNode("Images");
                if (root == null)
                {
                    XmlElement element = doc.CreateElement("Images");
                    doc.AppendChild(element);
                }
                XmlNode channelNode = root.SelectSingleNode("ChannelImages");
                if (channelNode == null)
                {
                    XmlElement element = doc.CreateElement("ChannelImages");
                    root.AppendChild(element);
                }

                foreach (XmlNode xmlNode in channelNode)
                {

                    XmlElement xmlElement = (XmlElement) xmlNode;
                    if (xmlElement.InnerText == selectedImage.FilePath)
                    {
                        channelNode.RemoveChild(xmlElement);
                    }
                }
                doc.Save(this.xmlFilePath);
            }
        }

        /// <summary>
        /// Decodes the newly chosen channel image for the frame handler. An empty path or no
        /// selection clears it, so no overlay is drawn.
        /// </summary>
        private void ChannelImageListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ChannelImageListView.SelectedItem != null)
            {
                LocalImage selectedImage = (LocalImage)this.ChannelImageListView.SelectedItem;
                if (string.IsNullOrEmpty(selectedImage.FilePath))
                {
                    this.channelBitmap = null;
                    return;
                }
                // Reading all bytes first closes the file before the bitmap is made, so the file
                // is not kept open by it.
                using (MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(selectedImage.FilePath)))
                {
                    this.channelBitmap = new System.Drawing.Bitmap(memoryStream);
                }
            }
            else
            {
                this.channelBitmap = null;
            }
        }

        /// <summary>
        /// Logo counterpart of the channel selection handler, setting logoBitmap the same way.
        /// </summary>
        private void LogoImageListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.LogoImageListView.SelectedItem != null)
            {
                LocalImage selectedImage = (LocalImage)this.LogoImageListView.SelectedItem;
                if (string.IsNullOrEmpty(selectedImage.FilePath))
                {
                    this.logoBitmap = null;
                    return;
                }
                using (MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(selectedImage.FilePath)))
                {
                    this.logoBitmap = new System.Drawing.Bitmap(memoryStream);
                }
            }
            else
            {
                this.logoBitmap = null;
            }
        }

        /// <summary>
        /// Bound to the list views. Index 0 is always the empty-path placeholder added by the
        /// constructor.
        /// </summary>
        public ObservableCollectionEx<LocalImage> LogoImages { get; set; }
        public ObservableCollectionEx<LocalImage> ChannelImages { get; set; }

        /// <summary>
        /// Held while the camera thread replaces newCameraImage and while the frame handler copies it.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// JPEG bytes of the latest composed frame. It is written on the capture thread and read
        /// inside the blocking Invoke that updates the preview.
        /// </summary>
        private byte[] CurrentImageBytes { get; set; }
    }
}
