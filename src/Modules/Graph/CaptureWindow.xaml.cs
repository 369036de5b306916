/*
 * Grabs frames of the screen area under the window's CaptureArea and, in Microwave mode, records
 * them to a file. CaptureArea_Changed keeps CaptureRectangle in screen pixels. StartButton_Click
 * opens the output file in Microwave mode and starts a thread timer whose ticks call GrabFrame on
 * pool threads. Each grab copies the screen into a Bitmap and offers it to ShowCaptureImage; while
 * a file is open, it also appends the frame as JPEG under grabLock. EndButton_Click and
 * Window_Closed stop the timer and camera, then close the file through CloseVideo, which reports
 * the outcome.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Talvomex.Csharp.Native;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;

namespace Talvomex.Modules.Graph
{
    /// <summary>
    /// The image is passed by reference, so a handler may replace the bitmap, and the caller then
    /// goes on with the replacement.
    /// </summary>
    public delegate void NewFrameHandler(object sender, ref Bitmap image);

    /// <summary>
    /// How a capture ended; a micro broadcast recording names its video and thumbnail.
    /// </summary>
    public class CaptureResult
    {
        public bool IsSuccess { get; set; }

        public string OutputVideoFilePath { get; set; }

        public string OutputVideoImgFilePath { get; set; }
    }

    /// <summary>
    /// A see-through window laid over the screen region to capture. Frames of that region are
    /// grabbed every CurrentFrameInterval ms on a pool thread; in Microwave mode they are recorded
    /// as a motion-JPEG file with a JPEG thumbnail.
    /// </summary>
    public partial class CaptureWindow : Window
    {
        private readonly object grabLock = new object();
        /// <summary>
        /// This is 1 while a GrabFrame call runs and 0 otherwise. It is swapped atomically, so
        /// overlapping ticks skip instead of queuing.
        /// </summary>
        private int grabbing;
        private readonly CameraDevice camera = new CameraDevice();
        private Timer timer;
        private CaptureMode captureMode;
        private bool isOpenCamera;
        private SelectCaptureWindow.CameraPosition cameraPosition = SelectCaptureWindow.CameraPosition.左下;
        /// <summary>
        /// Open only between a Microwave StartButton_Click and CloseVideo; null means nothing is
        /// being recorded.
        /// </summary>
        private FileStream videoFile;
        private string videoFilePath;
        private string imageFilePath;

        public CaptureWindow()
        {
            InitializeComponent();
            // 100 ms gives ten grabs a second. The timer reads the interval only when it is
            // created, so a change applies after the next stop and start.
            CurrentFrameInterval = 100;
            camera.NewFrame += Camera_NewFrame;
        }

        public event NewFrameHandler ShowCaptureImage;

        public event NewFrameHandler ShowCameraImage;

        public event SelectCaptureWindow.OpenCameraHandler OpenCameraEvent;

        public event SelectCaptureWindow.CameraPositionChanged CameraPositionChangedEvent;

        /// <summary>
        /// Raised when the user ends the capture.
        /// </summary>
        public event EventHandler<GenericEventArgs<CaptureResult>> Canceled;

        /// <summary>
        /// Raised with the same result, for the recording's owner.
        /// </summary>
        public event EventHandler<GenericEventArgs<CaptureResult>> AssignCancel;

        public int CurrentFrameInterval { get; set; }

        /// <summary>
        /// True while frames are grabbed continuously rather than once.
        /// </summary>
        public bool IsSequentCapture { get; private set; }

        /// <summary>
        /// The captured region in screen pixels; kept up to date as the window moves or resizes.
        /// </summary>
        public Rectangle CaptureRectangle { get; private set; }

        /// <summary>
        /// The handler goes on Canceled, so on End it runs before any AssignCancel handler.
        /// </summary>
        public void AssignCancelEvent(EventHandler<GenericEventArgs<CaptureResult>> handler)
        {
            Canceled += handler;
        }

        public void HideShareOnceButton()
        {
            ShareOnceButton.Visibility = Visibility.Collapsed;
        }

        public void SetCaptureMode(CaptureMode mode)
        {
            captureMode = mode;
            // Microwave mode records instead of sharing, so the one-shot and camera buttons are
            // hidden and the start and end buttons are relabelled.
            if (mode == CaptureMode.Microwave)
            {
                ShareOnceButton.Visibility = Visibility.Collapsed;
                CameraButton.Visibility = Visibility.Collapsed;
                StartButton.Content = "开始录制";
                EndButton.Content = "结束录制";
            }
        }

        public void PauseCapture()
        {
            // IsSequentCapture stays true, so RestartCapture can resume. After StopCapture it
            // stays off.
            StopTimer();
        }

        public void RestartCapture()
        {
            if (IsSequentCapture)
            {
                StartTimer();
            }
        }

        public void StopCapture()
        {
            IsSequentCapture = false;
            StopTimer();
        }

        private void StartTimer()
        {
            if (timer == null)
            {
                // A due time of 0 grabs at once, then again every CurrentFrameInterval ms. The
                // null check keeps repeated starts from stacking timers.
                timer = new Timer(s => GrabFrame(), null, 0, CurrentFrameInterval);
            }
        }

        private void StopTimer()
        {
            if (timer != null)
            {
                // A tick that is already running can still finish after Dispose. The lock and the
                // null file check in GrabFrame keep such a late grab from writing to a closed
                // file.
                timer.Dispose();
                timer = null;
            }
        }

        private void GrabFrame()
        {
            // A grab still running makes the next tick skip. grabLock guards only the file, never the
            // UI call below, so CloseVideo on the UI thread cannot wait on a grab that waits on the UI.
            if (Interlocked.Exchange(ref grabbing, 1) == 1)
            {
                return;
            }

            try
            {
                var area = CaptureRectangle;
                // Both are zero until CaptureArea_Changed has run, and a Bitmap cannot be
                // zero-sized.
                if (area.Width <= 0 || area.Height <= 0)
                {
                    return;
                }

                var frame = new Bitmap(area.Width, area.Height);
                using (var graphics = Graphics.FromImage(frame))
                {
                    // Copies from the rectangle's screen position to the bitmap's origin, so the
                    // bitmap holds exactly the captured area.
                    graphics.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
                }
                // Raised on the pool thread. A handler that swaps frame changes what is saved and
                // disposed below.
                ShowCaptureImage?.Invoke(this, ref frame);
                lock (grabLock)
                {
                    if (videoFile != null)
                    {
                        // The first frame is also the thumbnail.
                        if (videoFile.Length == 0)
                        {
                            frame.Save(imageFilePath, ImageFormat.Jpeg);
                        }
                        // The frames are written back to back as JPEG images into one stream. The
                        // stream's length tells CloseVideo whether anything was written.
                        frame.Save(videoFile, ImageFormat.Jpeg);
                    }
                }
                frame.Dispose();
            }
            catch (Exception ex)
            {
                // The error is logged and the tick dropped; the finally below still clears the
                // flag, so later ticks run.
                Log4Net.GetInstance.Logger.Error("CaptureWindow::GrabFrame: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref grabbing, 0);
            }
        }

        /// <summary>
        /// Closes the recording; a recording with frames is a success.
        /// </summary>
        private CaptureResult CloseVideo()
        {
            // With no open file, as on a second call, the result stays unsuccessful with both
            // paths null.
            var result = new CaptureResult();
            lock (grabLock)
            {
                if (videoFile != null)
                {
                    // Example: ending right after starting, before any grab has saved a frame,
                    // gives length 0 and IsSuccess false, though the video path is still returned.
                    result.IsSuccess = videoFile.Length > 0;
                    result.OutputVideoFilePath = videoFilePath;
                    // The thumbnail is written with the first frame, so it may be absent when no
                    // frame was saved.
                    result.OutputVideoImgFilePath = File.Exists(imageFilePath) ? imageFilePath : null;
                    videoFile.Dispose();
                    videoFile = null;
                }
            }
            return result;
        }

        private void Camera_NewFrame(object sender, ref Bitmap image)
        {
            ShowCameraImage?.Invoke(this, ref image);
        }

        private void OnOpenCamera(object sender, bool open)
        {
            // Kept so the selection dialog opens showing the current camera state.
            isOpenCamera = open;
            if (open)
            {
                camera.Start();
            }
            else
            {
                camera.Stop();
            }
            OpenCameraEvent?.Invoke(this, open);
        }

        private void OnCameraPositionChanged(object sender, SelectCaptureWindow.CameraPosition position)
        {
            cameraPosition = position;
            CameraPositionChangedEvent?.Invoke(this, position);
        }

        private void CaptureArea_Changed(object sender, EventArgs e)
        {
            // Until the area belongs to a shown window it has no presentation source, and
            // PointToScreen would throw.
            if (PresentationSource.FromVisual(CaptureArea) == null)
            {
                return;
            }

            var topLeft = CaptureArea.PointToScreen(new System.Windows.Point(0, 0));
            var bottomRight = CaptureArea.PointToScreen(new System.Windows.Point(CaptureArea.ActualWidth, CaptureArea.ActualHeight));
            // The screen coordinates of the two corners give the position and size; fractions are
            // truncated.
            CaptureRectangle = new Rectangle((int)topLeft.X, (int)topLeft.Y,
                (int)(bottomRight.X - topLeft.X), (int)(bottomRight.Y - topLeft.Y));
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ShareOnceButton_Click(object sender, RoutedEventArgs e)
        {
            StopCapture();
            // Stops any running sequence, then grabs one frame off the UI thread. If a timer grab
            // is still running, the grabbing flag makes this one skip.
            ThreadPool.QueueUserWorkItem(s => GrabFrame());
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // A second start while a file is open continues the same recording. In other modes no
            // file is opened, and frames go only to ShowCaptureImage.
            if (captureMode == CaptureMode.Microwave && videoFile == null)
            {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "MicroVideos");
                Directory.CreateDirectory(folder);
                // The video and thumbnail share one name built from the local time down to the
                // second, placed in Data\MicroVideos under the program folder.
                var name = DateTime.Now.ToString("yyyyMMddHHmmss");
                videoFilePath = Path.Combine(folder, name + ".mjpeg");
                imageFilePath = Path.Combine(folder, name + ".jpg");
                videoFile = new FileStream(videoFilePath, FileMode.Create);
            }
            IsSequentCapture = true;
            StartTimer();
        }

        private void CameraButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new SelectCaptureWindow(isOpenCamera, cameraPosition) { Owner = this };
            window.OpenCameraEvent += OnOpenCamera;
            window.CameraPositionChangedEvent += OnCameraPositionChanged;
            window.ShowDialog();
        }

        private void EndButton_Click(object sender, RoutedEventArgs e)
        {
            StopCapture();
            camera.Stop();
            // Both events receive the same args object, and so the same result.
            var args = new GenericEventArgs<CaptureResult>(CloseVideo());
            Canceled?.Invoke(this, args);
            AssignCancel?.Invoke(this, args);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Covers a window closed without End: the timer, camera and file are released, and the
            // result is dropped.
            StopCapture();
            camera.Stop();
            CloseVideo();
        }
    }
}
