/*
 * Hosts a broadcast room view that shows either a K-line area or a screen-capture image, and
 * relays capture frames to viewers. CaptureWindowButton_Click calls StartCapture, which opens one
 * CaptureWindow, subscribes Player_NewFrame and the camera handlers, and minimizes the main window
 * until capture is canceled. Player_NewFrame overlays the latest camera frame, JPEG-encodes the
 * result, shows it locally and sends it only while CurrentBroadcastState is Running. As a viewer,
 * SwithDisplayType and ShowCaptureImage accept packets only in the Hear state and only for the
 * active room. OnManageBroadcastState records the state first, then pauses, restarts or stops
 * capture, resends data and enables or disables the display buttons on the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Graph;
using Talvomex.Modules.User;
using Talvomex.ViewModels;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Size = System.Windows.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using UserControl = System.Windows.Controls.UserControl;

namespace Talvomex.Views
{
    /// <summary>
    /// BroadcastRoomInfo.xaml 的交互逻辑
    /// </summary>
    public partial class BroadcastRoomInfo : UserControl
    {
        /// <summary>
        /// Win32 GDI call that releases a GDI object handle; it returns false on failure and sets
        /// the last error.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Non-null while a capture window is open. StartCapture returns early when it is set, and
        /// the cancel handler and the Unloaded handler set it back to null.
        /// </summary>
        private CaptureWindow _captureWindow;
        private int _timespan;
        private RoomManager _roomManager;
        /// <summary>
        /// Main window state saved just before StartCapture minimizes the window, and restored when
        /// capture is canceled.
        /// </summary>
        private WindowState _currentWindowState;
        private bool _hasSelectedMusic;
        /// <summary>
        /// Latest camera frame, held as a private clone. It is replaced by
        /// captureWindow_ShowCameraImage, and disposed and set to null when the camera is turned
        /// off or capture is canceled.
        /// </summary>
        private Bitmap _newCameraImage;
        // Held while the camera thread replaces _newCameraImage and while Player_NewFrame copies it.
        private readonly object _cameraImageLock = new object();
        /// <summary>
        /// Last camera on/off flag reported by the capture window.
        /// </summary>
        private bool _isOpenCamera;
        /// <summary>
        /// Where the camera frame is placed on each screen frame. StartCapture resets it to 左下, and
        /// the capture window's position event can change it.
        /// </summary>
        private SelectCaptureWindow.CameraPosition _cameraPosition;

        public BroadcastRoomInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the rendered width of the text in the given font and size, including trailing
        /// spaces, measured with invariant culture. The brush does not affect the width.
        /// </summary>
        private double MeasureTextWidth(string text, double fontSize, string fontFamily)
        {
            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily),
                fontSize,
                System.Windows.Media.Brushes.Black);

            return formattedText.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Set only by OperateMusic. OnManageBroadcastState reads it to resume from Pause, and
        /// ManageButtonState reads it to force K-line selection.
        /// </summary>
        private BroadcastState CurrentBackgroudMusicState { get; set; }

        /// <summary>
        /// Set by OnManageBroadcastState. It gates every network send in Player_NewFrame and
        /// KLineButton_Click. The viewer-side handlers check BroadcastInfo's state instead of this
        /// property.
        /// </summary>
        private BroadcastState CurrentBroadcastState { get; set; }

        /// <summary>
        /// Display mode currently shown, and the value sent as the broadcast type packet.
        /// </summary>
        private BroadcastType CurrentBroadcastType { get; set; }

        /// <summary>
        /// Last JPEG-encoded frame. When the state turns Running in screen mode, it is resent so
        /// viewers get an image right away.
        /// </summary>
        private byte[] CurrentImageBytes { get; set; }


        #region Public methods
        /// <summary>
        /// 初始化，RoomManager主要针对邀请码管理的时候传入
        /// </summary>
        /// <param name="roomManager"></param>
        public void Init(RoomManager roomManager = null)
        {
            // Every Init starts in K-line mode, whatever was shown before.
            KLineButton.IsSelected = true;
            CaptureWindowButton.IsSelected = false;
            _roomManager = roomManager;
            RoomNoticeTextBlock.Text = GetRoomNotice();
            ShowBroadcastContent(BroadcastType.K线);
            // Invite and settings are shown only when the active room's InviterId equals the
            // signed-in user's id. With no active room, both buttons are hidden.
            if (ActiveRoomInfo.GetInstance.ActiveRoom != null && ActiveRoomInfo.GetInstance.ActiveRoom.InviterId == AuthenticationUser.GetInstance.UserId)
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
        /// Flattens the active room's notice to one line by turning every line break into a space.
        /// For example, "a\r\nb" becomes "a b". Returns empty when there is no active room.
        /// </summary>
        private string GetRoomNotice()
        {
            string roomNotice = string.Empty;
            if (ActiveRoomInfo.GetInstance.ActiveRoom != null)
            {
                var roomNoticeText = ActiveRoomInfo.GetInstance.ActiveRoom.NoticeContent;
                roomNotice = roomNoticeText.Replace(Environment.NewLine, " ").Replace("\n", " ").Replace("\r", " ");
            }
            return roomNotice;
        }

        /// <summary>
        /// To recieve data to show
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="bitmap"></param>
        private void Player_NewFrame(object sender, ref Bitmap bitmap)
        {
            Bitmap tempBitmap, tempCameraBitmap;
            Graphics graphics;

            // Works on a clone, so the caller's bitmap is left untouched and the composed frame
            // can be disposed at the end of this method.
            tempBitmap = (Bitmap)bitmap.Clone();

            //add camera image
            if (_newCameraImage != null)
            {
                lock (_cameraImageLock)
                {
                    tempCameraBitmap = (Bitmap)_newCameraImage.Clone();
                }
                // Draws onto the screen copy. Nearest-neighbor interpolation keeps scaling the
                // camera frame into the small box cheap.
                graphics = Graphics.FromImage(tempBitmap);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Each corner case flips the camera frame vertically (Rotate180FlipX) and scales
                // it into a 240x180 box one pixel in from the edges. For example, on a 1920x1080
                // frame, 右下 draws at (1679, 899).
                switch (_cameraPosition)
                {
                    case SelectCaptureWindow.CameraPosition.左上:
                        tempCameraBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                        graphics.DrawImage(tempCameraBitmap, new Rectangle(0, 0, 240, 180), 0, 0, tempCameraBitmap.Width, tempCameraBitmap.Height, GraphicsUnit.Pixel);
                        break;
                    case SelectCaptureWindow.CameraPosition.左下:
                        tempCameraBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                        graphics.DrawImage(tempCameraBitmap, new Rectangle(1, tempBitmap.Height - 181, 240, 180));
                        break;
                    case SelectCaptureWindow.CameraPosition.右下:
                        tempCameraBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                        graphics.DrawImage(tempCameraBitmap, new Rectangle(tempBitmap.Width - 241, tempBitmap.Height - 181, 240, 180));
                        break;
                    case SelectCaptureWindow.CameraPosition.右上:
                        tempCameraBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                        graphics.DrawImage(tempCameraBitmap, new Rectangle(tempBitmap.Width - 241, 1, 240, 180));
                        break;
                    // Full screen drops the screen frame entirely and sends the flipped camera
                    // frame at its own size. The graphics object is not drawn on in this case.
                    case SelectCaptureWindow.CameraPosition.全屏:
                        tempBitmap.Dispose();
                        tempCameraBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                        tempBitmap = (Bitmap)tempCameraBitmap.Clone();
                        break;
                }

                // Releases the drawing surface and the camera copy for every position, including
                // full screen.
                graphics.Dispose();
                tempCameraBitmap.Dispose();
            }

            try
            {
                using (var ms = new MemoryStream())
                {
                    // The single JPEG encoding is reused for the local preview, for
                    // CurrentImageBytes and for the network send.
                    tempBitmap.Save(ms, ImageFormat.Jpeg);
                    var tempImgData = ms.ToArray();
                    CurrentImageBytes = tempImgData;

                    // Invoke waits until the UI has decoded the frame. BitmapCacheOption.OnLoad
                    // reads the whole stream at once, so disposing the MemoryStream right after is
                    // fine.
                    Dispatcher.Invoke(new System.Action(() =>
                    {
                        try
                        {
                            using (MemoryStream mmStream = new MemoryStream(CurrentImageBytes))
                            {
                                CaptureWindowImage.Source = BitmapFrame.Create(mmStream,
                                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log4Net.GetInstance.Logger.Error("更新截屏图像错误：" + ex.Message);
                        }

                    }));

                    //To show the image to myself window
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (CurrentBroadcastType != BroadcastType.截屏展示)
                        {
                            CaptureWindowImage.Visibility = Visibility.Visible;
                            KLineArea.Visibility = Visibility.Collapsed;
                            CurrentBroadcastType = BroadcastType.截屏展示;
                        }
                    }));

                    // Frames are sent to viewers only while the state is Running. Otherwise they are
                    // only previewed locally.
                    if (CurrentBroadcastState == BroadcastState.Running)
                    {
                        //先发送广播类型数据包
                        RequestData.GetInstance.SendCurrentBroadcastType(CurrentBroadcastType);
                        // Each image is sent right after a type packet, so a viewer always knows
                        // which area to show it in.
                        RequestData.GetInstance.SendCaptureScreenData(tempImgData);
                    }
                }
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("发送截屏数据时，发生错误：" + ex.Message);
                Log4Net.GetInstance.Logger.Error("发送截屏数据时，发生错误：" + ex.StackTrace);
            }
            // The composed frame is disposed even when encoding or sending failed, because the
            // catch above swallows the exception.
            tempBitmap.Dispose();
        }

        /// <summary>
        /// Keeps the two areas and the two selection buttons in step for the two known types. Any
        /// other type changes nothing in the UI but is still recorded as the current type.
        /// </summary>
        private void ShowBroadcastContent(BroadcastType type)
        {
            switch (type)
            {
                case BroadcastType.K线:
                    KLineArea.Visibility = Visibility.Visible;
                    CaptureWindowImage.Visibility = Visibility.Collapsed;
                    KLineButton.IsSelected = true;
                    CaptureWindowButton.IsSelected = false;
                    break;
                case BroadcastType.截屏展示:
                    KLineArea.Visibility = Visibility.Collapsed;
                    CaptureWindowImage.Visibility = Visibility.Visible;
                    KLineButton.IsSelected = false;
                    CaptureWindowButton.IsSelected = true;
                    break;
                default:
                    break;
            }
            CurrentBroadcastType = type;
        }

        #endregion

        #region Chat and Kline, and caputure image


        /// <summary>
        /// To Recieve Analyst K-Line Switch
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void SwithDisplayType(object sender, GenericEventArgs<BroadcastTypeData> e)
        {
            // Handled only while the local state is Hear and only for the active room. Packets for
            // any other room are dropped.
            if (BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Hear)
            {
                return;
            }

            if (ActiveRoomInfo.GetInstance.ActiveRoom == null)
            {
                return;
            }

            // Compares room ids so that packets for other rooms are ignored.
            var currentRoomId = ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
            if (currentRoomId != e.Data.RoomId)
            {
                return;
            }

            try
            {
                // The packet body is JSON for Model.Unit.CurrentBroadcastType. Malformed data is
                // only logged, and the view stays as it is.
                var type = HandleJson.DeserializeJson<Model.Unit.CurrentBroadcastType>(e.Data.Json);

                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    ShowBroadcastContent(type.Type);
                }));
            }
            catch (Exception ex)
            {
                Log4Net.GetInstance.Logger.Error("接收到的直播类型数据有错误：" + ex.Message);
            }
        }

        public void ShowCaptureImage(object sender, GenericEventArgs<CaptureScreenData> e)
        {
            // Same filter as SwithDisplayType: only Hear, and only image data for the active room.
            if (BroadcastInfo.GetInstance.CurrentBroadcastState != BroadcastState.Hear)
            {
                return;
            }

            var captureScreenData = e.Data;

            if (ActiveRoomInfo.GetInstance.ActiveRoom == null)
            {
                return;
            }

            var currentRoomId = ActiveRoomInfo.GetInstance.ActiveRoom.RoomId;
            if (currentRoomId != captureScreenData.RoomId)
            {
                return;
            }

            // Decodes on the dispatcher with OnLoad, so the stream can be closed as soon as the
            // image is created.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                using (MemoryStream mmStream = new MemoryStream(captureScreenData.ImageBytes))
                {
                    CaptureWindowImage.Source = BitmapFrame.Create(mmStream,
                        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }));
        }

        private void StartCapture()
        {
            // Only one capture window exists at a time. A second click while it is open does
            // nothing.
            if (_captureWindow != null)
            {
                return;
            }

            // Captured here so the cancel handler can restore this same main window later.
            Shell mainWindow = Application.Current.MainWindow as Shell;

            // Uses the room's frequency when it is positive, otherwise 5000. For example, no room
            // manager or a frequency of 0 gives 5000, and a frequency of 2000 gives 2000.
            _captureWindow = new CaptureWindow()
            {
                CurrentFrameInterval = (_roomManager == null || _roomManager.RoomInfo == null) ? 5000 : (_roomManager.RoomInfo.frequency > 0 ? _roomManager.RoomInfo.frequency : 5000)
            };
            _cameraPosition = SelectCaptureWindow.CameraPosition.左下;

            //To register capture image event
            _captureWindow.ShowCaptureImage += new NewFrameHandler(Player_NewFrame);
            _captureWindow.ShowCameraImage += new NewFrameHandler(captureWindow_ShowCameraImage);
            _captureWindow.OpenCameraEvent += new SelectCaptureWindow.OpenCameraHandler(captureWindow_OpenCameraEvent);
            _captureWindow.CameraPositionChangedEvent += new SelectCaptureWindow.CameraPositionChanged(captureWindow_CameraPositionChangedEvent);
            // The handler variable is declared as null first so the lambda can refer to itself and
            // unsubscribe from Canceled. Removing new delegate instances works because delegates
            // compare equal by target and method.
            EventHandler<GenericEventArgs<CaptureResult>> handler = null;
            handler = (s, e) =>
            {
                _captureWindow.ShowCaptureImage -= new NewFrameHandler(Player_NewFrame);
                _captureWindow.ShowCameraImage -= new NewFrameHandler(captureWindow_ShowCameraImage);
                _captureWindow.OpenCameraEvent -= new SelectCaptureWindow.OpenCameraHandler(captureWindow_OpenCameraEvent);
                _captureWindow.CameraPositionChangedEvent -= new SelectCaptureWindow.CameraPositionChanged(captureWindow_CameraPositionChangedEvent);
                _captureWindow.Canceled -= handler;
                // Cleanup runs on the dispatcher. It releases the held camera frame, closes and
                // clears the window, and restores the main window to the state saved before
                // minimizing, but only if the main window is still loaded.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        if (_newCameraImage != null)
                        {
                            _newCameraImage.Dispose();
                            _newCameraImage = null;
                        }

                        if (_captureWindow != null)
                        {
                            _captureWindow.Close();
                            _captureWindow = null;
                        }
                        if ((mainWindow != null) && mainWindow.IsLoaded)
                        {
                            mainWindow.Show();
                            mainWindow.WindowState = _currentWindowState;
                        }
                    }
                    catch (Exception ex)
                    {
                        Talvomex.Log.Log4net.Log4Net.GetInstance.Logger.Error("BroadcastRoomInfo:: StartCapture: " + ex.Message);
                    }
                }));
            };
            _captureWindow.AssignCancelEvent(handler);

            // A black brush with alpha 1 out of 255, so the window looks almost fully see-through.
            _captureWindow.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

            _captureWindow.Activate();
            _captureWindow.Show();

            // The main window's state is saved before minimizing it, and the cancel handler
            // restores that saved state.
            if (mainWindow != null)
            {
                _currentWindowState = mainWindow.WindowState;
                mainWindow.WindowState = WindowState.Minimized;
            }
        }



        /// <summary>
        /// Turning the camera off drops the held frame, so later screen frames are sent without an
        /// overlay.
        /// </summary>
        private void captureWindow_OpenCameraEvent(object sender, bool IsOpenCamera)
        {
            _isOpenCamera = IsOpenCamera;
            if (!_isOpenCamera && _newCameraImage != null)
            {
                _newCameraImage.Dispose();
                _newCameraImage = null;
            }
        }

        private void captureWindow_CameraPositionChangedEvent(object sender, SelectCaptureWindow.CameraPosition cameraPosition)
        {
            // The new position takes effect on the next screen frame that Player_NewFrame handles.
            _cameraPosition = cameraPosition;
        }

        private void captureWindow_ShowCameraImage(object sender, ref Bitmap image)
        {
            // A private copy that Player_NewFrame reads on later screen frames; the copy it
            // replaces is released.
            lock (_cameraImageLock)
            {
                if (_newCameraImage != null)
                {
                    _newCameraImage.Dispose();
                }
                _newCameraImage = (Bitmap)image.Clone();
            }
        }


        /// <summary>
        /// Starts screen capture
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ev"></param>
        private void CaptureWindowButton_Click(object sender, RoutedEventArgs ev)
        {
            // Only the button selection changes here. The view switches to the capture image when
            // the first frame arrives in Player_NewFrame.
            CaptureWindowButton.IsSelected = true;
            InviteButton.IsSelected = false;
            SettingButton.IsSelected = false;
            KLineButton.IsSelected = false;

            StartCapture();
        }

        /// <summary>
        /// Switches the display to the K-line area
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KLineButton_Click(object sender, RoutedEventArgs e)
        {
            CaptureWindowButton.IsSelected = false;
            InviteButton.IsSelected = false;
            SettingButton.IsSelected = false;
            KLineButton.IsSelected = true;

            // The type is sent only when it actually changes and only while Running.
            if (CurrentBroadcastType != BroadcastType.K线)
            {
                CaptureWindowImage.Visibility = Visibility.Collapsed;
                KLineArea.Visibility = Visibility.Visible;
                CurrentBroadcastType = BroadcastType.K线;
                if (CurrentBroadcastState == BroadcastState.Running)
                {
                    RequestData.GetInstance.SendCurrentBroadcastType(CurrentBroadcastType);
                }
            }
        }

        public void OnManageBroadcastState(object sender, GenericEventArgs<BroadcastState> e)
        {
            // The state is stored before the dispatcher call, so Player_NewFrame applies the new
            // send gate from its next frame on. The work below runs later on the UI thread.
            CurrentBroadcastState = e.Data;

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                switch (CurrentBroadcastState)
                {
                    case BroadcastState.Running:
                        // On entering Running, the current type and the last encoded frame are
                        // resent so viewers match the broadcaster at once.
                        RequestData.GetInstance.SendCurrentBroadcastType(CurrentBroadcastType);
                        if (CurrentBroadcastType == BroadcastType.截屏展示 && CurrentImageBytes != null)
                        {
                            RequestData.GetInstance.SendCaptureScreenData(CurrentImageBytes);
                        }

                        // Background music state moves back to Running only when it was paused.
                        if (CurrentBackgroudMusicState == BroadcastState.Pause)
                        {
                            OperateMusic(BroadcastState.Running, false);
                        }
                        if (_captureWindow != null)
                        {
                            // Capture continues only if a capture window still exists; it is not
                            // reopened here.
                            _captureWindow.RestartCapture();
                        }
                        ManageButtonState();
                        break;
                    case BroadcastState.Hear:
                        // Hear clears the shown image and locks the display buttons.
                        CaptureWindowImage.Source = null;
                        // Hear and Pause both pass false to ManageButtonState, so the display
                        // buttons are disabled in those states.
                        OperateMusic(BroadcastState.Hear, true);
                        ManageButtonState(false);
                        break;
                    case BroadcastState.Pause:
                        if (_captureWindow != null)
                        {
                            _captureWindow.PauseCapture();
                        }
                        OperateMusic(BroadcastState.Pause, true);
                        ManageButtonState(false);
                        break;
                    // None stops capture but leaves the capture window open, and re-enables the
                    // display buttons.
                    case BroadcastState.None:
                        if (_captureWindow != null)
                        {
                            _captureWindow.StopCapture();
                        }
                        OperateMusic(BroadcastState.None, true);
                        ManageButtonState();
                        break;
                }
            }));
        }

        /// <summary>
        /// When the background music state is Hear, K-line is forced as the selected button. Only
        /// the selection flags change, not which area is visible.
        /// </summary>
        private void ManageButtonState(bool isEnable = true)
        {
            if (CurrentBackgroudMusicState == BroadcastState.Hear)
            {
                KLineButton.IsSelected = true;
                CaptureWindowButton.IsSelected = false;
            }

            // false disables both display-switch buttons. It is passed for Hear and Pause.
            KLineButton.IsEnabled = isEnable;
            CaptureWindowButton.IsEnabled = isEnable;
        }

        /// <summary>
        /// Only records the state for ManageButtonState and the Running check. isAuto does not
        /// change the result.
        /// </summary>
        private void OperateMusic(BroadcastState state, bool isAuto = false)
        {
            CurrentBackgroudMusicState = state;
        }
        #endregion

        #region Settings operations
        private void InviteButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A modal dialog owned by the main window, so it stays above the main window until
            // closed.
            AnalystManageWindow manageWindow = new AnalystManageWindow()
            {
                Owner = Application.Current.MainWindow
            };
            manageWindow.ShowDialog();
        }

        private void SettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Builds the settings from MyRoom and returns silently when there is none.
            var model = ActiveRoomInfo.GetInstance.MyRoom;
            if (model == null)
            {
                return;
            }

            var settingInfo = new AnalystRoomSettingInfo()
            {
                AnalystId = AuthenticationUser.GetInstance.UserId,
                HasPassword = model.isOpenPassword,
                Password = model.assistantToken,
                LiveId = model.LiveId,
                Title = model.Title,
                OrginalRoomIco = model.OrgRoomIco,
                ThumbnailRoomIco = model.RoomIco,
                Description = string.Empty,
                Version = "3.0",
                Notice = model.noticeCon
            };

            var window = new BroadcastRoomSetting(settingInfo);
            // The result handler unsubscribes itself, so reopening the dialog does not stack
            // handlers.
            window.NotifySettingResult += SettingWindowOnNotifySettingResult;
            if (Application.Current.MainWindow != null)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.ShowDialog();
        }

        private void RoomNoticeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows the editor filled with the flattened notice and all text selected, so typing
            // replaces it.
            RoomNoticeTextBox.Visibility = Visibility.Visible;
            RoomNoticeTextBox.Text = GetRoomNotice();
            RoomNoticeTextBox.SelectAll();
            RoomNoticeTextBox.Focus();
        }
        #endregion

        #region Private methods

        private void SettingWindowOnNotifySettingResult(object sender, GenericEventArgs<bool> e)
        {
            var settingWindow = sender as BroadcastRoomSetting;
            if (settingWindow != null)
            {
                // Unsubscribes the handler on its first call, whatever the result.
                settingWindow.NotifySettingResult -= SettingWindowOnNotifySettingResult;
            }
            var result = e.Data;
            // On success, the notice is refreshed and a fresh view model built from MyRoom is
            // copied into the top bar's own-room entry and into the selected item.
            if (result)//通知直播间标题，icon已经改变
            {
                RoomNoticeTextBlock.Text = GetRoomNotice();
                Shell shell = Application.Current.MainWindow as Shell;
                if (shell != null)
                {
                    TopbarViewModel topVM = shell.Topbar.DataContext as TopbarViewModel;
                    if (topVM != null)
                    {
                        // Only the entry of type 我的直播间 is updated; if there is none, the copy is
                        // skipped.
                        var myRoom = topVM.RoomInfoList.FirstOrDefault(r => r.RoomType == RoomType.我的直播间);
                        if (myRoom != null)
                        {
                            RoomInfoViewModel tempRoomVM = new RoomInfoViewModel(BroadcastInfo.GetInstance.GetRoomInfo(ActiveRoomInfo.GetInstance.MyRoom));
                            myRoom.Clone(tempRoomVM);//copy到头部的viewmodel
                            topVM.SelectedItem.Clone(tempRoomVM);//复制到右侧的标题样式
                        }
                    }
                }
            }
        }
        #endregion

        #region Character notice
        private void BroadcastRoomInfo_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {

        }
        /// <summary>
        /// TextBox KeyDown event to get valid content
        /// </summary>
        private void RoomNoticeTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return saves the notice. Other keys pass through to the text box.
            if (e.Key == Key.Return)
            {
                // The limit applies to the trimmed text: 100 characters is accepted and 101 is
                // rejected. A rejected notice closes the editor without saving.
                if (RoomNoticeTextBox.Text.Trim().Length > 100)
                {
                    MessageBoxEx.Show("公告内容不能超过100个字。", "");
                    RoomNoticeTextBox.Visibility = Visibility.Collapsed;
                    return;
                }
                var model = ActiveRoomInfo.GetInstance.MyRoom;
                if (model == null)
                {
                    return;
                }

                // Copies the room's current settings so that only the notice differs in the
                // request.
                var settingInfo = new AnalystRoomSettingInfo()
                {
                    AnalystId = AuthenticationUser.GetInstance.UserId,
                    HasPassword = model.isOpenPassword,
                    Password = model.assistantToken,
                    LiveId = model.LiveId,
                    Title = model.Title,
                    OrginalRoomIco = model.OrgRoomIco,
                    ThumbnailRoomIco = model.RoomIco,
                    Description = string.Empty,
                    Version = "3.0",
                    Notice = model.noticeCon
                };
                // The trimmed text replaces the notice copied from the model.
                settingInfo.Notice = RoomNoticeTextBox.Text.Trim();
                try
                {
                    // The editor is hidden only after SetRoom returns. On an exception it stays
                    // open and focused so the user can retry.
                    BroadcastRoomApi.SetRoom(settingInfo);
                    RoomNoticeTextBox.Visibility = Visibility.Collapsed;
                    // The label is rebuilt from the active room's NoticeContent, so it shows
                    // whatever that object holds after the save.
                    RoomNoticeTextBlock.Text = GetRoomNotice();
                }
                catch (Exception)
                {
                    MessageBoxEx.Show("设置直播间公告失败，请重新尝试。", "");
                    RoomNoticeTextBox.Focus();
                }
            }
        }

        private void RoomNoticeTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus is treated as pressing Return, so the notice is saved either way; a box
            // already hidden by Return was saved there. The synthetic event uses the first
            // PresentationSource.
            if (RoomNoticeTextBox.Visibility != Visibility.Visible)
            {
                return;
            }
            RoomNoticeTextBox_OnKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.CurrentSources.OfType<PresentationSource>().First(), Environment.TickCount, Key.Return));
        }
        #endregion




        /// <summary>
        /// On unload, any open capture is stopped and its window closed. The main window's state
        /// and the held camera frame are left as they are.
        /// </summary>
        private void BroadcastRoomInfo_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_captureWindow != null)
            {
                _captureWindow.StopCapture();
                _captureWindow.Close();
                _captureWindow = null;
            }
        }
    }

    /// <summary>
    /// Holds one outgoing item, either a bitmap or an audio frame, with a time offset. The IsBitmap
    /// and IsAudioFrame flags tell which one the packet carries.
    /// </summary>
    public class WaitingForSentPacket
    {
        public bool IsBitmap { get; set; }
        public bool IsAudioFrame { get; set; }
        public byte[] AudioFrame { get; set; }
        public Bitmap Bitmap { get; set; }
        public TimeSpan TimeSpan { get; set; }
    }
}
