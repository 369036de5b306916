using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talvomex.Controls;
using Talvomex.Controls.WaitingWindow;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.User;

namespace Talvomex.Views
{
    /// <summary>
    /// AnalystManageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AnalystManageWindow : Window
    {
        public AnalystManageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads both analyst lists when the window opens, running two requests at the same time
        /// with one shared query object, and shows a waiting window until they report back. Each
        /// request reports its own Completed or Error status to the waiting window independently,
        /// so either list can fill while the other is still loading or has failed.
        /// </summary>
        private void AnalystManageWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only the first page of up to 30 entries is asked for, filtered to the current user
            // as owner; no later page is requested here.
            var query = new RequestQuerySpecialAnalyst();
            query.PageSize = 30;
            query.PageIndex = 1;
            query.OwnerId = AuthenticationUser.GetInstance.UserId;

            WaitingWindow.ShowWindow(this, true, "正在获取所有分析师...", true, 10);

            var isFinishGetAllAnalysts = false;
            var isFinishGetAllAnalystsInRoom = false;

            var errorMessage = string.Empty;
            // This catch sees only failures in creating or starting the tasks. Failures inside the
            // requests surface in the continuations and are logged there.
            try
            {
                // The task is created without starting, and its continuation is attached before
                // Start is called.
                var t = new Task<List<ResponseQueryAllAnalysts>>(() =>
                {
                    return BroadcastRoomApiWrapper.GetAllAnalysts(query);
                });
                t.ContinueWith(t1 =>
                {
                    try
                    {
                        // Wait rethrows a failed request as an AggregateException so the catch
                        // below handles it. t1.Result is only read later, inside the dispatcher
                        // callback, which is outside this try.
                        t1.Wait();
                        isFinishGetAllAnalysts = true;
                        WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Completed, "已获取所有分析师..."));
                        // The continuation can run off the UI thread, so the ListBox is filled
                        // through the Dispatcher. It gets a new ObservableCollection so that later
                        // removals in the delete handler update the list.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AllAnalystsListBox.ItemsSource = new ObservableCollection<ResponseQueryAllAnalysts>(t1.Result);
                        }));
                    }
                    catch (AggregateException aggregateException)
                    {
                        WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Error, ""));
                        foreach (var exception in aggregateException.InnerExceptions)
                        {
                            Log4Net.GetInstance.Logger.Error(exception.Message);
                        }
                    }
                });
                t.Start();

                // Same pattern as the first request, but for analysts already in the room; this
                // feeds AnalystsInRoomListBox.
                var im = new Task<List<ResponseQueryAnalystInRoom>>(() =>
                {
                    return BroadcastRoomApiWrapper.GetAllAnalystsInRoom(query);
                });
                im.ContinueWith(im1 =>
                {
                    try
                    {
                        im1.Wait();
                        isFinishGetAllAnalystsInRoom = true;
                        WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Completed, "已获取房间内分析师..."));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AnalystsInRoomListBox.ItemsSource = new ObservableCollection<ResponseQueryAnalystInRoom>(im1.Result);
                        }));
                    }
                    catch (AggregateException aggregateException)
                    {
                        WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Error, ""));
                        foreach (var exception in aggregateException.InnerExceptions)
                        {
                            Log4Net.GetInstance.Logger.Error(exception.Message);
                        }
                    }
                });
                im.Start();
            }
            catch (Exception ex)
            {
                WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Error, ""));
                errorMessage = "获取分析师列表时，发生错误：" + ex.Message;
                Log4Net.GetInstance.Logger.Error(errorMessage);
                MessageBoxEx.Show(errorMessage, "");
            }


        }


        /// <summary>
        /// 关闭当前窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Searches with the trimmed text box contents and replaces the contents of
        /// AllAnalystsListBox with the first 30 matches. The room list is not touched.
        /// </summary>
        private void SearchAnalystButton_OnClick(object sender, RoutedEventArgs e)
        {
            var keyWords = SearchTextBox.Text.TrimStart().TrimEnd();
            // Empty or whitespace-only input returns before any waiting window or request.
            if (string.IsNullOrEmpty(keyWords))
            {
                return;
            }
            var query = new RequestQuerySpecialAnalyst();
            query.PageSize = 30;
            query.PageIndex = 1;
            query.KeyQuery = keyWords;
            query.OwnerId = AuthenticationUser.GetInstance.UserId;

            WaitingWindow.ShowWindow(this, true, "正在获取数据...", true, 10);
            var t = new Task<List<ResponseQueryAllAnalysts>>(() =>
            {
                return BroadcastRoomApiWrapper.SearchAnalysts(query);
            });
            t.ContinueWith(t1 =>
            {
                try
                {
                    // Surfaces a failed search as an AggregateException for the catch below, as in
                    // the Loaded handler.
                    t1.Wait();
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Completed, "数据请求完成."));
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AllAnalystsListBox.ItemsSource = new ObservableCollection<ResponseQueryAllAnalysts>(t1.Result);
                    }));
                }
                catch (AggregateException aggregateException)
                {
                    WaitWindowOptionHandler.GetInstance.OnOptionStatusHandler(new GenericEventArgs<WaitingStatus, string>(WaitingStatus.Error, ""));
                    foreach (var exception in aggregateException.InnerExceptions)
                    {
                        Console.WriteLine(exception.Message);
                    }
                }
            });
            t.Start();
        }

        /// <summary>
        /// Sends an invitation for the analyst bound to the clicked button. The work runs on a
        /// background task so the request does not block the UI thread.
        /// </summary>
        private void InviteAnalystButton_Clicked(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    IResponseQueryAnalyst analyst = null;
                    // Invoke is synchronous, so the worker waits until the UI thread has read the
                    // button's Tag and selected that row. Only then is analyst checked. The Tag
                    // must hold an IResponseQueryAnalyst or the cast throws into the catch.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        var btn = (Button)sender;
                        analyst = (IResponseQueryAnalyst)btn.Tag;
                        AllAnalystsListBox.SelectedItem = analyst;
                    }));
                    if (analyst != null)
                    {
                        // The single ID is sent as a bracketed list string built by
                        // ConvertArrayToString. The confirmation message is shown only when the
                        // call returns true.
                        if (BroadcastRoomApiWrapper.ManageAnalystInRoom(
                            ManageAnalystType.InviteAnalyst,
                            ConvertArrayToString(new[] { analyst.AnalystId }), 4))
                        {
                            MessageBoxEx.Show(string.Format("已经向{0}发出了邀请。", analyst.NickName), "");
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    var msg = "邀请分析师时，发生错误：" + ex.Message;
                    Log4Net.GetInstance.Logger.Error("邀请分析师时，发生错误：" + ex.Message);
                    MessageBoxEx.Show(msg, "");
                }
            });
        }

        /// <summary>
        /// Builds a JSON-style array of integers. For example, {7, 12} appends "7," then "12,",
        /// drops the final comma and closes, giving "[7,12]". A null or empty array gives "[]".
        /// </summary>
        private string ConvertArrayToString(int[] analysts)
        {
            var sb = new StringBuilder("[");
            if (analysts == null)
            {
                analysts = new int[0];
            }
            foreach (var analyst in analysts)
            {
                sb.Append(analyst + ",");
            }
            // The trailing comma is removed only when at least one element was written; otherwise
            // the opening bracket itself would be removed.
            if (analysts.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Asks for confirmation, then removes the clicked analyst from the room. The request runs
        /// synchronously on the UI thread. On success the row is taken out of the bound collection,
        /// so the list updates without reloading.
        /// </summary>
        private void DeleteAnalystButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var btnResult = MessageBoxEx.Show("这将取消邀请此分析师，确定要删除吗?", "示例客户端", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question, MessageBoxResult.OK);
                if (btnResult != MessageBoxResult.OK)
                {
                    return;
                }
                // The button's Tag must be a ResponseQueryAnalystInRoom; any other type throws and
                // is reported by the catch.
                var btn = (Button)sender;
                var analyst = (ResponseQueryAnalystInRoom)btn.Tag;
                AnalystsInRoomListBox.SelectedItem = analyst;


                var result = BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.DeleteAnalyst,
                   ConvertArrayToString(new[] { analyst.AnalystId }), 4);
                if (result && analyst != null)
                {
                    // The row to remove comes from the button's DataContext rather than its Tag.
                    // It relies on ItemsSource still being the ObservableCollection assigned in
                    // the Loaded continuation.
                    var row = btn.DataContext as ResponseQueryAnalystInRoom;
                    ((ObservableCollection<ResponseQueryAnalystInRoom>)AnalystsInRoomListBox.ItemsSource).Remove(row);
                }
            }
            catch (Exception ex)
            {
                var msg = "删除分析师时，发生错误：" + ex.Message;
                Log4Net.GetInstance.Logger.Error(msg);
                MessageBoxEx.Show(msg, "");
            }
        }
    }
}
