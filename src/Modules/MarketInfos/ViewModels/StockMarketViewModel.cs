/*
 * Keeps a list of stock rows, shows only the selected market's rows, and merges each incoming
 * quote batch into that list. The constructor creates Items and its default collection view, and
 * filters the view to the first master market when one exists. OnMarketSelectedSelectedChanged
 * replaces that filter with another market's id, and OnMarketDataChanged passes MarketData's
 * StockItemList to UpdateItems. UpdateItems updates existing rows in place by Code and appends
 * unknown codes in one batch. On the first update that has a row or a preset StockCode, it raises
 * NoticeStock once with a code and the daily period.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.GlobalCache;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.MarketInfos;
using Talvomex.Views;

namespace Talvomex.Modules.MarketInfos.ViewModels
{
    public class StockMarketViewModel : ViewModelBase
    {
        /// <summary>
        /// Cleared on the first NoticeStock attempt, so every later UpdateItems call skips the
        /// notice block.
        /// </summary>
        private bool firstUpdateKLine = true;

        /// <summary>
        /// The isShowMarket
        /// </summary>
        private bool isShowMarket = true;

        /// <summary>
        /// Raised from UpdateItems at most once per instance, carrying the chosen stock code and
        /// KLinePeriod.DayK.
        /// </summary>
        public event EventHandler<GenericEventArgs<string, KLinePeriod>> NoticeStock;

        /// <summary>
        /// Initializes a new instance of the <see cref="StockMarketViewModel" /> class.
        /// </summary>
        public StockMarketViewModel()
        {
            this.Items = new ObservableCollectionEx<StockItemViewModel>();
            // The view wraps this Items instance, so a filter set on it also applies to rows
            // inserted later.
            this.ItemsView = CollectionViewSource.GetDefaultView(this.Items);

            if (MarketData.GetInstance.MasterMarketInfos.Count != 0)
            {
                // With no master markets no filter is set and every row is visible.
                this.ItemsView.Filter = x => ((StockItemViewModel)x).MarketType == MarketData.GetInstance.MasterMarketInfos[0].MarketId;
            }
            // Built from the market list as it is at construction; later changes to
            // MasterMarketInfos are not copied in.
            Markets = new ObservableCollection<MarketInfo>(MarketData.GetInstance.MasterMarketInfos);
        }

        /// <summary>
        /// 市场数据.
        /// </summary>
        /// <value>The markets.</value>
        public ObservableCollection<MarketInfo> Markets { get; set; }

        /// <summary>
        /// 获取 or 设置 View.
        /// </summary>
        /// <value>The view.</value>
        public StockMarket View { get; set; }

        /// <summary>
        /// When non-empty, takes the place of the first row's code in the first NoticeStock.
        /// </summary>
        public string StockCode { get; set; }

        #region Properties

        /// <summary>
        /// 获取 or 设置 Items.
        /// KLine显示数据源数据列表（页面绑定的数据源）
        /// </summary>
        /// <value>The items.</value>
        public ObservableCollectionEx<StockItemViewModel> Items { get; set; }

        /// <summary>
        /// Gets or sets the items view.
        /// 绑定到ListView的ItemsSource.
        /// </summary>
        /// <value>The items view.</value>
        public ICollectionView ItemsView { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="StockMarketViewModel" /> is isShowMarket.
        /// 标记市场数据是否是显示状态
        /// </summary>
        /// <value><c>true</c> if isShowMarket; otherwise, <c>false</c>.</value>
        public bool IsShowMarket
        {
            get { return this.isShowMarket; }
            set { this.isShowMarket = value; this.OnPropertyChanged("IsShowMarket"); }
        }

        #endregion

        public void OnMarketSelectedSelectedChanged(object sender, GenericEventArgs<MarketInfo> e)
        {
            var info = e.Data;
            if (ItemsView != null)
            {
                // Replacing the filter makes the view test every row against the newly selected
                // market's id.
                ItemsView.Filter = x => ((StockItemViewModel)x).MarketType == info.MarketId;
            }
        }

        /// <summary>
        /// Notices the market updated.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public void OnMarketDataChanged(object sender, EventArgs e)
        {
            UpdateItems(MarketData.GetInstance.StockItemList);
        }

        public void UpdateItems(IEnumerable<StockItem> list)
        {
            // The constructor assigns Items, so this branch runs only if Items was set to null
            // from outside; it rebuilds the list and rebinds the ListView on the view's
            // dispatcher.
            if (this.Items == null)
            {
                Items = new ObservableCollectionEx<StockItemViewModel>(list.Select(s => new StockItemViewModel(s)));
                if (View != null)
                {
                    View.Dispatcher.Invoke(new Action(() =>
                    {
                        View.MarketListView.ItemsSource = Items;
                    }));
                }
            }
            else
            {
                var toBeInserted = new List<StockItemViewModel>();

                foreach (var item in list)
                {
                    // This is a linear search for each incoming item, and the first row with the
                    // same Code wins.
                    var viewModel = Items.FirstOrDefault(n => n.Code == item.Code);

                    if (viewModel != null)
                    {
                        // Only the prices and ChangeTime are copied; an existing row's other
                        // fields keep the values it was created with.
                        viewModel.TheLastPrice = item.TheLastPrice;
                        viewModel.MaxPrice = item.MaxPrice;
                        viewModel.MinPrice = item.MinPrice;
                        viewModel.OpeningPrice = item.OpeningPrice;
                        viewModel.ClosedPrice = item.ClosedPrice;
                        viewModel.ChangeTime = item.ChangeTime;
                    }
                    else
                    {
                        toBeInserted.Add(new StockItemViewModel(item));
                    }
                }

                if (toBeInserted.Count != 0)
                {
                    // Rows are added only after the loop, so two entries with the same new code in
                    // one list both become rows.
                    Items.InsertRange(toBeInserted);
                }
            }
            // The first notice waits for a row or a preset StockCode; an empty first update sends none.
            if (firstUpdateKLine && (Items.Count != 0 || !string.IsNullOrEmpty(StockCode)))
            {
                firstUpdateKLine = false;

                // Example: rows "A","B" with empty StockCode give "A"; with StockCode "X" they
                // give "X"; with no rows and StockCode "X" they give "X".
                var code = Items.Count != 0 ? Items[0].Code : null;

                if (!string.IsNullOrEmpty(StockCode))
                {
                    code = StockCode;
                }

                if (NoticeStock != null)
                {
                    NoticeStock(this, new GenericEventArgs<string, KLinePeriod>(code, KLinePeriod.DayK));
                }
            }
        }
    }
}
