using System;
using System.Collections.Generic;
using System.Linq;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Model.Unit.sys_ClassLib;

namespace Talvomex.Data.GlobalCache
{
    /// <summary>
    /// The markets and the quotes of their stocks, loaded at login and refreshed by the quotes notice.
    /// </summary>
    public class MarketData
    {
        private static readonly MarketData instance = new MarketData();

        private MarketData()
        {
            MasterMarketInfos = new List<MarketInfo>();
        }

        public static MarketData GetInstance
        {
            get { return instance; }
        }

        public List<MarketInfo> MasterMarketInfos { get; private set; }

        public MarketInfo FirstMarketInfo
        {
            get { return MasterMarketInfos.FirstOrDefault(); }
        }

        /// <summary>
        /// Null until the quotes are loaded.
        /// </summary>
        public List<StockItem> StockItemList { get; private set; }

        /// <summary>
        /// Raised, with EventArgs.Empty, whenever the quotes change.
        /// </summary>
        public event EventHandler MarketDataChangedHandler;

        internal void Update(List<MarketInfo> markets, List<StockItem> stocks)
        {
            if (markets != null)
            {
                MasterMarketInfos = markets;
            }
            StockItemList = stocks;
            var handler = MarketDataChangedHandler;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The instruments that K-line charts offer; the first is shown when none is chosen.
    /// </summary>
    public static class StockKindInfo
    {
        private static List<string> kindCodes = new List<string>();

        public static string GetDefaultKindCode()
        {
            var codes = kindCodes;
            return codes.Count > 0 ? codes[0] : string.Empty;
        }

        internal static void SetKindCodes(List<string> codes)
        {
            kindCodes = codes ?? new List<string>();
        }
    }

    /// <summary>
    /// Head images of users by id, asked of the backend once each.
    /// </summary>
    public class UserInfo
    {
        private static readonly UserInfo instance = new UserInfo();
        private readonly Dictionary<int, string> headImages = new Dictionary<int, string>();

        public static UserInfo GetInstance
        {
            get { return instance; }
        }

        /// <summary>
        /// The user's head image URL; empty when it can't be had.
        /// </summary>
        public string GetUserHeadImage(int userId)
        {
            lock (headImages)
            {
                string url;
                if (headImages.TryGetValue(userId, out url))
                {
                    return url;
                }
            }
            try
            {
                var url = sys_UserManager_BLL.get_Sys_AnalystsConfig(new sys_GetUserInfo { UId = userId }).HeadImg ?? string.Empty;
                lock (headImages)
                {
                    headImages[userId] = url;
                }
                return url;
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("获取头像失败：" + e.Message);
                return string.Empty;
            }
        }
    }
}
