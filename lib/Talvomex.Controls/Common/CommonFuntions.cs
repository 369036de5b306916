using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;

namespace Talvomex.Infrastructure.Common
{
    public static class CommonFuntions
    {
        /// <summary>
        /// Downloads the image at url into a frozen BitmapImage (usable from any thread); null when
        /// the url is empty or the download or decoding fails.
        /// </summary>
        public static BitmapImage GetHeadImageByHttp(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            try
            {
                byte[] bytes;
                using (var client = new WebClient())
                {
                    bytes = client.DownloadData(url);
                }
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
