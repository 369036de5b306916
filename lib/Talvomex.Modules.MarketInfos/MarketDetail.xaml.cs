using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Data.GlobalCache;

namespace Talvomex.Modules.MarketInfos
{
    /// <summary>
    /// Quotes of the cached stocks, refreshed whenever the market data changes.
    /// </summary>
    public partial class MarketDetail : UserControl
    {
        public MarketDetail()
        {
            InitializeComponent();
        }

        private void MarketDetail_OnLoaded(object sender, RoutedEventArgs e)
        {
            MarketData.GetInstance.MarketDataChangedHandler += OnMarketDataChanged;
            Refresh();
        }

        private void MarketDetail_OnUnloaded(object sender, RoutedEventArgs e)
        {
            MarketData.GetInstance.MarketDataChangedHandler -= OnMarketDataChanged;
        }

        // Raised on the connection's thread.
        private void OnMarketDataChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            // Each change brings a new list, so setting it again refreshes the view.
            StockListView.ItemsSource = MarketData.GetInstance.StockItemList;
        }
    }
}
