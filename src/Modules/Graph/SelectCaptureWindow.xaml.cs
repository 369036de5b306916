using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Talvomex.Modules.Graph
{
    /// <summary>
    /// Where the user turns the camera on or off and picks where its image goes on the frame.
    /// </summary>
    public partial class SelectCaptureWindow : Window
    {
        /// <summary>
        /// Where the camera image is drawn. The HD room names each corner differently; its names
        /// alias the corner its code draws at.
        /// </summary>
        public enum CameraPosition
        {
            左上,
            右上角 = 左上,
            左下,
            左上角 = 左下,
            右下,
            右下角 = 右下,
            右上,
            左下角 = 右上,
            // The camera image is the whole frame.
            全屏,
            独占全屏 = 全屏
        }

        public delegate void OpenCameraHandler(object sender, bool isOpenCamera);

        public delegate void CameraPositionChanged(object sender, CameraPosition cameraPosition);

        public SelectCaptureWindow(bool isOpenCamera, CameraPosition cameraPosition)
        {
            InitializeComponent();
            OpenCameraCheckBox.IsChecked = isOpenCamera;
            PositionPanel.Children.OfType<RadioButton>().First(r => ToPosition(r) == cameraPosition).IsChecked = true;
        }

        public event OpenCameraHandler OpenCameraEvent;

        public event CameraPositionChanged CameraPositionChangedEvent;

        // Each button's caption is the name of its position.
        private static CameraPosition ToPosition(RadioButton button)
        {
            return (CameraPosition)Enum.Parse(typeof(CameraPosition), (string)button.Content);
        }

        private void OpenCameraCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            OpenCameraEvent?.Invoke(this, OpenCameraCheckBox.IsChecked == true);
        }

        private void PositionRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            CameraPositionChangedEvent?.Invoke(this, ToPosition((RadioButton)sender));
        }
    }
}
