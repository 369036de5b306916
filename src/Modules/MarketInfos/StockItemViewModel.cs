using System;
using Talvomex.Infrastructure.Common;
using Talvomex.Model.Unit;

namespace Talvomex.Modules.MarketInfos
{
    /// <summary>
    /// One row of the stock list. The prices are copied from the StockItem and raise change
    /// notices when StockMarketViewModel updates them in place.
    /// </summary>
    public class StockItemViewModel : ViewModelBase
    {
        private double theLastPrice, openingPrice, closedPrice, maxPrice, minPrice;
        private DateTime changeTime;

        public StockItemViewModel(StockItem item)
        {
            Code = item.Code;
            Name = item.Name;
            MarketType = item.MarketType;
            theLastPrice = item.TheLastPrice;
            openingPrice = item.OpeningPrice;
            closedPrice = item.ClosedPrice;
            maxPrice = item.MaxPrice;
            minPrice = item.MinPrice;
            changeTime = item.ChangeTime;
        }

        public string Code { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The market id the list is filtered by.
        /// </summary>
        public int MarketType { get; private set; }

        public double TheLastPrice { get { return theLastPrice; } set { Set(ref theLastPrice, value, "TheLastPrice"); } }

        public double OpeningPrice { get { return openingPrice; } set { Set(ref openingPrice, value, "OpeningPrice"); } }

        /// <summary>
        /// The previous close.
        /// </summary>
        public double ClosedPrice { get { return closedPrice; } set { Set(ref closedPrice, value, "ClosedPrice"); } }

        public double MaxPrice { get { return maxPrice; } set { Set(ref maxPrice, value, "MaxPrice"); } }

        public double MinPrice { get { return minPrice; } set { Set(ref minPrice, value, "MinPrice"); } }

        public DateTime ChangeTime { get { return changeTime; } set { Set(ref changeTime, value, "ChangeTime"); } }

        private void Set<T>(ref T field, T value, string name)
        {
            if (!Equals(field, value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }
    }
}
