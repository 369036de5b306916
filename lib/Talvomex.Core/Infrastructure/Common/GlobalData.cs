using System.Collections.Generic;
using Talvomex.Infrastructure.GlobalDefines;

namespace Talvomex.Infrastructure.Common
{
    public static class GlobalData
    {
        /// <summary>
        /// The backend's servers as "host:port", filled by GlobalInit.GetServers.
        /// </summary>
        public static readonly Dictionary<ServerType, string> ServerList = new Dictionary<ServerType, string>();

        /// <summary>
        /// Serialises every call into the RTMP publisher. Take it after any lock of your own.
        /// </summary>
        public static readonly object RtmpLocker = new object();
    }
}
