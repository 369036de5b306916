using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Talvomex.Ftp;
using Talvomex.Infrastructure.Common;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.User;

namespace Talvomex.ViewModels
{
    /// <summary>
    /// The signed-in analyst's micro broadcasts, newest first, loaded from the backend when the
    /// model is created on the UI thread.
    /// </summary>
    public class MyMicroBroadcastControlModel : ViewModelBase
    {
        public MyMicroBroadcastControlModel()
        {
            Items = new ObservableCollection<MicroBroadcast>();
            var analystId = AuthenticationUser.GetInstance.UserId;
            Task.Factory.StartNew(() => MacroBroadcastApi.GetMicroBroadcasts(analystId))
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        Log4Net.GetInstance.Logger.Error("获取微直播列表失败：" + t.Exception.GetBaseException().Message);
                        return;
                    }
                    foreach (var item in t.Result)
                    {
                        AddMicrobroadDetail(item);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public ObservableCollection<MicroBroadcast> Items { get; private set; }

        /// <summary>
        /// Adds a micro broadcast in its place by Id, newest first, unless its Id is already listed.
        /// </summary>
        public void AddMicrobroadDetail(MicroBroadcast item)
        {
            if (Items.All(m => m.Id != item.Id))
            {
                Items.Insert(Items.TakeWhile(m => m.Id > item.Id).Count(), item);
            }
        }
    }
}
