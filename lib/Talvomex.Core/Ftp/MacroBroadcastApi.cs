using System;
using System.Collections.Generic;
using System.IO;
using Talvomex.Data.DataApi;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;

namespace Talvomex.Ftp
{
    /// <summary>
    /// The user's micro broadcasts; the uploaded videos are served under CommCli.SysMicroVideo.
    /// </summary>
    public static class MacroBroadcastApi
    {
        public static List<MicroBroadcast> GetMicroBroadcasts(int analystId)
        {
            return HttpApi.Post<List<MicroBroadcast>>("micro/list", new { AnalystId = analystId });
        }

        /// <summary>
        /// Uploads the video and its thumbnail and adds the micro broadcast; returns the analyst's list.
        /// </summary>
        public static List<MicroBroadcast> AddMicroBroadcast(int analystId, string title, string videoFile, string imgFile)
        {
            var videoPath = Upload(videoFile);
            var imgPath = Upload(imgFile);
            return HttpApi.Post<List<MicroBroadcast>>("micro/add", new { AnalystId = analystId, Title = title, VideoPath = videoPath, ImgPath = imgPath });
        }

        /// <summary>
        /// 0 when deleted; any other value leaves it in place.
        /// </summary>
        public static int DelMicroBroadcastOne(DelMicroBroadcast del)
        {
            try
            {
                return HttpApi.Post<int>("micro/del", del);
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("删除微播失败：" + e.Message);
                return 1;
            }
        }

        private static string Upload(string file)
        {
            return HttpApi.Upload<string>("micro/upload?name=" + Uri.EscapeDataString(Path.GetFileName(file)), File.ReadAllBytes(file));
        }
    }
}
