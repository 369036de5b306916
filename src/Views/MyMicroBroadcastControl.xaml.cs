/*
 * A WPF user control that shows its view model's list of micro broadcasts, deletes the user's
 * selected item through a context menu, and passes list activity on to host code as events.
 * Double-clicking a row and changing the selection both raise GetMicroBroadcastEvent with the
 * selected item. A selection change also forwards its original arguments through
 * ItemSelectionChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talvomex.Ftp;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Model.Unit;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    ///     MyMicroBroadcastControl.xaml 的交互逻辑
    /// </summary>
    public partial class MyMicroBroadcastControl : UserControl
    {
        /// <summary>
        /// Set as the DataContext in the constructor; its Items collection is the list the delete
        /// handler removes from.
        /// </summary>
        private readonly MyMicroBroadcastControlModel myMicroBroadcastControlModel;

        public MyMicroBroadcastControl()
        {
            InitializeComponent();
            myMicroBroadcastControlModel = new MyMicroBroadcastControlModel();
            DataContext = myMicroBroadcastControlModel;
        }

        /// <summary>
        /// 删除自己的微播
        /// </summary>
        private void DelContextMenu_OnClick(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so no API call is made.
            if (MicroListViewListView.SelectedIndex < 0)
            {
                return;
            }

            var microBroadcast = MicroListViewListView.SelectedItem as MicroBroadcast;
            var delMicroBroadcast = new DelMicroBroadcast() { Id = microBroadcast.Id };
            int delMicro = MacroBroadcastApi.DelMicroBroadcastOne(delMicroBroadcast);
            // The item is removed from the local list only when the API returns 0; any other
            // result leaves the list unchanged.
            if (delMicro == 0)
            {
                myMicroBroadcastControlModel.Items.Remove(microBroadcast);
            }
        }

        /// <summary>
        ///     订阅事件
        /// </summary>
        public event EventHandler<GenericEventArgs<MicroBroadcast>> GetMicroBroadcastEvent;

        public event EventHandler<GenericEventArgs<SelectionChangedEventArgs>> ItemSelectionChanged;


        private void OnGetMicroBroadcastEvent(GenericEventArgs<MicroBroadcast> e)
        {
            // Copying the delegate to a local keeps it from turning null between the check and the
            // call if a subscriber detaches.
            EventHandler<GenericEventArgs<MicroBroadcast>> handler = GetMicroBroadcastEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region 事件

        /// <summary>
        ///     获取中间微播点击的行
        /// </summary>
        private void MicroListViewListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedControl = sender as ListView;
            if (selectedControl != null)
            {
                var microBroadcast = (MicroBroadcast)selectedControl.SelectedItem;

                OnGetMicroBroadcastEvent(new GenericEventArgs<MicroBroadcast>(microBroadcast));
            }
        }

        /// <summary>
        /// 选中改变事件
        /// </summary>
        private void MicroListViewListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedControl = sender as ListView;
            if (selectedControl != null)
            {
                // When the selection is cleared, SelectedItem is null, so subscribers receive a
                // null item.
                var microBroadcast = (MicroBroadcast)selectedControl.SelectedItem;

                OnGetMicroBroadcastEvent(new GenericEventArgs<MicroBroadcast>(microBroadcast));
            }

            // Raised even when the sender is not a ListView.
            var handler = ItemSelectionChanged;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<SelectionChangedEventArgs>(e));
            }
        }
        #endregion

    }
}
