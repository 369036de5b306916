namespace Talvomex.Infrastructure.Common
{
    /// <summary>
    /// Addresses of the backend. ApiUrl is set at start from the ApiUrl setting in App.config.
    /// </summary>
    public static class CommCli
    {
        public static string ApiUrl = "http://localhost:8090/";

        /// <summary>
        /// Where the uploaded micro broadcast videos are served; a video's path follows it.
        /// </summary>
        public static string SysMicroVideo
        {
            get { return ApiUrl + "video/"; }
        }
    }
}
