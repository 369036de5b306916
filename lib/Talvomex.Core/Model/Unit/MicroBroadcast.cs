using System;

namespace Talvomex.Model.Unit
{
    /// <summary>
    /// A recorded micro broadcast; VideoPath is served under CommCli.SysMicroVideo.
    /// </summary>
    public class MicroBroadcast
    {
        public int Id { get; set; }

        public int AnalystId { get; set; }

        public string Title { get; set; }

        public string ImgPath { get; set; }

        public string VideoPath { get; set; }

        public DateTime AddTime { get; set; }
    }

    public class DelMicroBroadcast
    {
        public int Id { get; set; }
    }
}
