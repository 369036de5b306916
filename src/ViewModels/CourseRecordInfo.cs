/*
 * Bindable pair of a record number and a training URL. Each setter notifies under the property's
 * own lowercase name, so bindings must use exactly those names.
 */
using Talvomex.Infrastructure.Common;

namespace Talvomex.ViewModels
{
    public class CourseRecordInfo : ViewModelBase
    {
        private long _number;
        
        private string _urltraining;
        
        public long number
        {
            get { return _number; }
            set { _number = value;
            OnPropertyChanged("number");
            }
        }

        public string urltraining{
            get { return _urltraining; }
            set { _urltraining = value; OnPropertyChanged("urltraining"); }
        }
    }
}
