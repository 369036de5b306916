/*
 * Asks the backend for its server list and rebuilds GlobalData.ServerList from it. The rebuild
 * runs under a lock on that dictionary. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using Talvomex.Data.DataApi;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;

namespace Talvomex.Infrastructure.Common
{
    public static class GlobalInit
    {
        /// <summary>
        /// Fills GlobalData.ServerList with the backend's servers ("host:port" by ServerType name). Failures are logged.
        /// </summary>
        public static void GetServers()
        {
            try
            {
                var servers = HttpApi.Get<Dictionary<string, string>>("servers");
                // The list is cleared before it is refilled, so a server missing from this answer
                // is dropped rather than kept from an earlier call.
                lock (GlobalData.ServerList)
                {
                    GlobalData.ServerList.Clear();
                    foreach (var server in servers)
                    {
                        ServerType type;
                        // Keys that name no ServerType are skipped. Enum.TryParse also accepts a
                        // number string, so a key of "1" would become AudioServer.
                        if (Enum.TryParse(server.Key, out type))
                        {
                            GlobalData.ServerList[type] = server.Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If the request throws, the lock is never taken and the earlier list stays as it
                // was.
                Log4Net.GetInstance.Logger.Error("获取服务器列表失败：" + e.Message);
            }
        }
    }
}
