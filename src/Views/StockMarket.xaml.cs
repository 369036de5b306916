/*
 * Shows a market menu above a collapsible stock list and passes the user's choices to subscribers
 * through two events. Picking a market raises MarketSelectedChangedHandle with that MarketInfo.
 * Double-clicking a stock raises NoticeStock with its code and KLinePeriod.MinTime, and when
 * IsHome is set it also asks the shell view model to open the market window. The list's Height is
 * animated between 140 and 0. When auto-hide is on, a timer collapses the list two seconds after
 * load unless a manual toggle stops that timer first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Talvomex.Controls;
using Talvomex.Data;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.MarketInfos;
using Talvomex.Modules.MarketInfos.ViewModels;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// StockMarket.xaml 的交互逻辑
    /// </summary>
    public partial class StockMarket : UserControl
    {
        public StockMarket()
        {
            InitializeComponent();
            DataContext = new StockMarketViewModel();
            // Starting at 140, the same value the animations use, makes the first hide begin from
            // the list's real height.
            MarketListView.Height = MarketListViewHeight;
            MarketListView.MaxHeight = MarketListViewHeight;
        }

        public bool IsHome { get; set; }

        /// <summary>
        /// When true, OperateStockListView returns at once, so the list keeps its current height.
        /// </summary>
        public bool AlwaysShowListView { get; set; }

        /// <summary>
        /// Read only in the Loaded handler, so it must be set before the control loads for the
        /// auto-hide timer to be created.
        /// </summary>
        public bool IsAutoHideListView { get; set; }

        private const double MarketListViewHeight = 140.0;

        /// <summary>
        /// Shared by the Loaded handler, OperateStockListView and the tick handler; whichever runs
        /// first stops it and sets it to null.
        /// </summary>
        private DispatcherTimer timer;

        public event EventHandler<GenericEventArgs<MarketInfo>> MarketSelectedChangedHandle;   // 所选择的市场标签发生改变
        /// <summary>
        /// 激发所选市场发生改变事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMarketChangedHandle(GenericEventArgs<MarketInfo> e)
        {
            // Copying the delegate to a local first keeps it from becoming null between the check
            // and the call.
            var handler = MarketSelectedChangedHandle;
            if (handler != null)
                handler(this, e);
        }
        private void StockMarket_OnLoaded(object sender, RoutedEventArgs e)
        {
            // If this changes the selection, SelectionChanged fires and the first market is
            // reported to subscribers.
            AllMarketsMenu.SelectedIndex = 0;
            //默认保证两秒后自动缩进
            if (IsAutoHideListView)
            {
                // This DispatcherTimer constructor starts the timer immediately, and its tick runs
                // on this control's UI thread.
                timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 2), DispatcherPriority.Normal,
                    dispatcherTimer_Tick, Dispatcher);
            }
        }

        private void AllMarketsMenu_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes that only remove a selection carry no added item and are ignored.
            if (e.AddedItems.Count <= 0) return;
            var added = e.AddedItems[0] as MarketInfo;
            if (added == null) return;
            OnMarketChangedHandle(new GenericEventArgs<MarketInfo>(added));
        }

        public event EventHandler<GenericEventArgs<string, KLinePeriod>> NoticeStock;

        public void OperateStockListView(object sender, EventArgs e)
        {
            if (AlwaysShowListView) return;
            // Stops any pending auto-hide so it cannot collapse the list right after the user
            // opens it.
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }

            // A fully shown list (140) is hidden and a collapsed one (0) is shown; a list partway
            // through an animation and taller than 50 is also hidden.
            if (MarketListView.ActualHeight > 50)
            {
                HideStockListView();
            }
            else
            {
                ShowStockListView();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Toggles Visibility on its own, apart from the height animations.
            MarketListView.Visibility = MarketListView.Visibility == Visibility.Collapsed
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void AnimationOnCompleted(object sender, EventArgs eventArgs)
        {
            
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (timer == null) return;
            timer.Stop();
            timer = null;
            if (double.IsNaN(MarketListView.ActualHeight)) return;
            HideStockListView();
        }

        private void ShowStockListView()
        {
            var sb = new Storyboard();
            // A zero duration makes the list jump straight to 140. Because the default
            // FillBehavior holds the end value, that value then overrides the local Height.
            var doubleAnimation =
                new DoubleAnimation(0,
                                    MarketListViewHeight , 
                                    new Duration(new TimeSpan(0,0,0)));
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("Height"));
            doubleAnimation.Completed += AnimationOnCompleted;
            sb.Children.Add(doubleAnimation);

            // The storyboard names no target, so MarketListView, which begins it, becomes the
            // animated element.
            MarketListView.BeginStoryboard(sb);
        }

        private void HideStockListView()
        {
            var sb = new Storyboard();
            // Always animates from 140 down to 0 over 700 ms, whatever the current height.
            var doubleAnimation =
                new DoubleAnimation(MarketListViewHeight, 
                                    0,
                                    new Duration(new TimeSpan(0,0, 0, 0, 700)));
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("Height"));
            doubleAnimation.Completed += AnimationOnCompleted;
            sb.Children.Add(doubleAnimation);

            MarketListView.BeginStoryboard(sb);
        }

        private void MarketListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            StockItemViewModel stockData = MarketListView.SelectedItem as StockItemViewModel;
            if (stockData != null)
                if (NoticeStock != null) NoticeStock(this, new GenericEventArgs<string, KLinePeriod>(stockData.Code, KLinePeriod.MinTime));

            if (IsHome)
            {
                // If the main window's DataContext is not a ShellViewModel, no view is loaded.
                var shellViewModel = Application.Current.MainWindow.DataContext as ShellViewModel;

                if (shellViewModel != null && stockData != null)
                {
                    shellViewModel.LoadingView(ViewType.MarketWindow, stockData.Code);
                }
            }
        }
    }
}
