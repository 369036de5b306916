/*
 * Holds the praise count shown during a broadcast. OnRaisePraise has an event-handler signature
 * and copies the count carried by each praise event into PraiseCount, which notifies bound views.
 */
using Talvomex.Infrastructure.Common;
using Talvomex.Model.Unit;
using Talvomex.Model.Unit.sys_ClassLib;
using Talvomex.Modules.User;
using Talvomex.Views;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.DataApi;

namespace Talvomex.ViewModels
{
    public class BroadcastControlViewModel : ViewModelBase
    {
        private int praiseCount;
        public int PraiseCount
        {
            get { return praiseCount; }
            set 
            { 
                praiseCount = value;
                OnPropertyChanged("PraiseCount");
            }
        }

        public void OnRaisePraise(object sender, RaisePraiseEventArgs e)
        {
            this.PraiseCount = e.RaisePraiseData.Count;
        }
    }
}
