/*
 * Shows a market list beside a K-line chart and keeps one current instrument code and bar period
 * for them. Selections raised by the list, its view model and the chart all go to OnNoticeStock,
 * which updates that state and asks RequestData for bars. Returned bars come back through
 * KLineDataReaded and are drawn on the chart, and the first batch also closes the waiting window.
 * The constructor subscribes to events on the RequestData and MarketData instances, and the
 * Unloaded handler removes the same handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.GlobalCache;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.ChatRoom;
using Talvomex.Modules.KLine;
using Talvomex.Modules.MarketInfos;
using Talvomex.Modules.MarketInfos.ViewModels;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// MarketWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MarketWindow
    {
        /// <summary>
        /// Stays false until the first K-line data arrives, so the waiting window is closed only
        /// once.
        /// </summary>
        private bool isFirstLoad;

        private readonly SidebarInfoViewModel sidebarInfoViewModel;
        private readonly StockMarketViewModel stockMarketViewModel;

        public MarketWindow(string code)
        {
            InitializeComponent();

            stockMarketViewModel = StockMarket.DataContext as StockMarketViewModel;

            if (stockMarketViewModel == null)
            {
                // Without the expected view model, the constructor makes no requests and
                // subscribes to no events.
                return;
            }

            if (!string.IsNullOrEmpty(code))
            {
                // A period of 0 means the period is not changed, so the first request uses DayK.
                OnNoticeStock(this, new GenericEventArgs<string, KLinePeriod>(code, 0));
            }
            else if (MarketData.GetInstance.FirstMarketInfo != null)
            {
                OnNoticeStock(this, new GenericEventArgs<string, KLinePeriod>(MarketData.GetInstance.FirstMarketInfo.MarketCode, 0));
            }
            else
            {
                // Used only when there is no code and no market info yet, so the first request
                // waits until the view model reports a stock.
                stockMarketViewModel.NoticeStock += OnNoticeStock;
            }

            StockMarket.NoticeStock += OnNoticeStock;
            KLine.NoticeStock += OnNoticeStock;

            StockMarket.MarketSelectedChangedHandle +=
                stockMarketViewModel.OnMarketSelectedSelectedChanged;

            RequestData.GetInstance.RealtimeKLineDataReaded += KLine.DrawRealtimeKLine;

            if (null != MarketData.GetInstance.StockItemList)
            {
                // Loads any stock list that is already cached. Later changes arrive through
                // MarketDataChangedHandler.
                stockMarketViewModel.UpdateItems(MarketData.GetInstance.StockItemList);
            }

            MarketData.GetInstance.MarketDataChangedHandler += stockMarketViewModel.OnMarketDataChanged;

            RequestData.GetInstance.KLineDataReaded += OnDrawKLine;

            stockMarketViewModel.View = StockMarket;
        }

        private string StockCode { get; set; }

        private KLinePeriod KLinePeriod { get; set; }

        /// <summary>
        /// An empty code or zero period keeps the previous value. With nothing set yet, it falls
        /// back to the default kind code and DayK. For example, a period-only change with an
        /// empty code redraws the current instrument. Always requests 500 bars ending now.
        /// </summary>
        private void OnNoticeStock(object sender, GenericEventArgs<string, KLinePeriod> e)
        {
            if (string.IsNullOrEmpty(e.Data1))
            {
                if (string.IsNullOrEmpty(StockCode))
                {
                    StockCode = StockKindInfo.GetDefaultKindCode();
                }
            }
            else
            {
                StockCode = e.Data1;
            }

            if (e.Data2 == (KLinePeriod)0)
            {
                if (KLinePeriod == (KLinePeriod)0)
                {
                    KLinePeriod = KLinePeriod.DayK;
                }
            }
            else
            {
                KLinePeriod = e.Data2;
            }

            // Each call sends a new request, even if the code and period are unchanged.
            RequestData.GetInstance.RequestKLine(KLinePeriod, StockCode,
                DateTime.Now, 500);
        }

        private void OnDrawKLine(object sender, KLineDataEventArgs e)
        {
            if (!isFirstLoad)
            {
                WaitWindowOptionHandler.GetInstance
                    .OnOptionStatusHandler(new GenericEventArgs
                    <WaitingStatus, string>(WaitingStatus.Close, string.Empty));
                isFirstLoad = true;
            }

            // Bars for every request, including the first, are drawn here. Realtime updates go to
            // DrawRealtimeKLine instead.
            KLine.DrawKLine(e.Data);
        }

        private void MarketWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            StockMarket.AlwaysShowListView = false;
        }

        private void MarketWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Undoes each subscription made in the constructor, including the view model handler
            // added only in the fallback case. The long-lived RequestData and MarketData instances
            // would otherwise keep this window alive through its handlers and keep drawing to it.
            StockMarket.NoticeStock -= OnNoticeStock;
            stockMarketViewModel.NoticeStock -= OnNoticeStock;
            KLine.NoticeStock -= OnNoticeStock;

            StockMarket.MarketSelectedChangedHandle -=
                stockMarketViewModel.OnMarketSelectedSelectedChanged;

            RequestData.GetInstance.RealtimeKLineDataReaded -= KLine.DrawRealtimeKLine;
            MarketData.GetInstance.MarketDataChangedHandler -= stockMarketViewModel.OnMarketDataChanged;

            RequestData.GetInstance.KLineDataReaded -= OnDrawKLine;
        }
    }
}
