using Microsoft.Win32;

namespace Talvomex.Views
{
    /// <summary>
    /// Asks for one image file. FilePath stays empty when the user cancels.
    /// </summary>
    public class AddChannelLogoImage
    {
        public AddChannelLogoImage()
        {
            FilePath = string.Empty;
            SafeFileName = string.Empty;
        }

        /// <summary>
        /// The full path of the chosen file.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// The chosen file's name without its folder.
        /// </summary>
        public string SafeFileName { get; private set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                Multiselect = false
            };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                FilePath = dialog.FileName;
                SafeFileName = dialog.SafeFileName;
            }
            return result;
        }
    }
}
