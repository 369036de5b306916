/*
 * Plain data classes for markets, stock quotes and K-line bars, as MarketData and the charts hold
 * them.
 */
using System;

namespace Talvomex.Model.Unit
{
    /// <summary>
    /// MarketData.MasterMarketInfos holds these, and FirstMarketInfo is its first entry or null
    /// when the list is empty.
    /// </summary>
    public class MarketInfo
    {
        public int MarketId { get; set; }

        public string MarketCode { get; set; }

        public string MarketName { get; set; }
    }

    /// <summary>
    /// MarketData.Update replaces the whole StockItemList with a new list and does not edit items
    /// in place.
    /// </summary>
    public class StockItem
    {
        public string Code { get; set; }

        public string Name { get; set; }

        // MarketInfo.MarketId.
        public int MarketType { get; set; }

        public double TheLastPrice { get; set; }

        public double OpeningPrice { get; set; }

        // The previous close.
        public double ClosedPrice { get; set; }

        public double MaxPrice { get; set; }

        public double MinPrice { get; set; }

        public DateTime ChangeTime { get; set; }
    }

    /// <summary>
    /// One K-line bar.
    /// </summary>
    public class KLineData
    {
        public DateTime Time { get; set; }

        public double Open { get; set; }

        public double High { get; set; }

        public double Low { get; set; }

        public double Close { get; set; }

        /// <summary>
        /// Volume is a long, so values beyond the int range still fit.
        /// </summary>
        public long Volume { get; set; }
    }
}
