using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Talvomex.Data.GlobalCache;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Model.Unit.sys_ClassLib;

namespace Talvomex.Data.DataApi.BLLHandle
{
    public static class sys_UserManager_BLL
    {
        /// <summary>
        /// A user's profile.
        /// </summary>
        public static sys_UsersAnalystsInfo get_Sys_AnalystsConfig(sys_GetUserInfo info)
        {
            return HttpApi.Post<sys_UsersAnalystsInfo>("user/profile", info);
        }

        /// <summary>
        /// Changes the signed-in user's own profile.
        /// </summary>
        public static bool set_Sys_AnalystsConfig(int userId, sys_UsersAnalystsInfo info)
        {
            return HttpApi.Post<bool>("user/profile/set", new { UserId = userId, info.NickName, info.HeadImg });
        }

        /// <summary>
        /// 1 when OwnerId follows AttentionId, else 0.
        /// </summary>
        public static int get_OwnerId_AttentionIdConfig(sys_RelationReqInfo info)
        {
            return HttpApi.Post<int>("user/relation", info);
        }
    }

    public static class SysServiceConfig_BLL
    {
        public static AnalystsRankInfo GetAnalystsRankInfo(sys_GetUserInfo info)
        {
            return HttpApi.Post<AnalystsRankInfo>("user/rank", info);
        }
    }

    public static class OtherRequestManager
    {
        /// <summary>
        /// Loads the markets and their quotes into MarketData. Failures are logged: the login goes on without quotes.
        /// </summary>
        public static void GetAllMarkets()
        {
            try
            {
                var answer = HttpApi.Get<JObject>("markets");
                MarketData.GetInstance.Update(answer["Markets"].ToObject<List<MarketInfo>>(), answer["Stocks"].ToObject<List<StockItem>>());
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("获取市场数据失败：" + e.Message);
            }
        }

        /// <summary>
        /// Loads the K-line instruments into StockKindInfo. Failures are logged.
        /// </summary>
        public static void GetKLineKind()
        {
            try
            {
                StockKindInfo.SetKindCodes(HttpApi.Get<List<string>>("kline/kinds"));
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("获取K线品种失败：" + e.Message);
            }
        }

        /// <summary>
        /// The latest version of the program, such as "1.0.0.0".
        /// </summary>
        public static string GetLatestVersion()
        {
            return HttpApi.Get<string>("version");
        }
    }
}
