/*
 * Bindable description of one scheduled live lecture. The private fields cover far more than the
 * public properties do. Each exposed property stores its value and raises a notification under its
 * own name. StartTime is kept as a raw long and re-exposed as formatted text through
 * StartTimeString. CurrentItem hands out the notice itself so a binding can take the whole object
 * as one value.
 */
using System;
using Talvomex.Infrastructure.Common;
using System.Collections.Generic;

namespace Talvomex.ViewModels
{
    public class LiveNotice : ViewModelBase
    {

        private string _AnalystHeadImg;  //播报员的头像		
        private int _AnalystId;  //播报员Id		
        private string _AnalystNickName;  //播报员昵称		
        private int _AttentionNum;  //关注数量		
        /// <summary>
        /// Stored in the same long form as StartTime but exposed only raw, with no formatted
        /// companion property.
        /// </summary>
        private long _EndTime;  //结束时间		
        private string _GSLiveRoomAnalystPassword;
        private string _GSLiveRoomId;
        private int _Hots;  //热度		
        private int _IsCancel;
        private int _IsClose;  //是否已关闭直播：1：直播讲座结束		
        private int _IsOpen;  //1开启直播分享		
        private int _IsVideoLive;  //直播是否视屏插播       
        private int _LineUserCount;  //直播讲座室在线用户数，应该随着用户登录退出做相应的变化		
        private string _LiveDomain;  //直播讲座室域名		
        private int _LiveId;  //直播室		
        private string _LiveRoomAnalystPassword;  //直播讲座室解说密码		
        private string _LiveRoomPassword;  //直播讲座密码		
        private string _LiveSoundRoomId;  //直播讲座声音房间Id		
        private int _LiveStatus;  //直播状态：正常、暂停和终止		
        private int _LiveVideoRoomId;  //直播视频房间Id		
        private int _Praises;  //点赞数量		
        private string _RecordUrl;  //直播录制地址，以便回放时获取视频url		
        private string _SDKId;  //对应SDK		
        private int _Shares;  //直播分享次数		
        private long _StartTime;  //直播讲座开始时间		
        private int _Status;  //状态 ：0正常		
        private string _Tag;  //标签：“宏观 利率”		
        private string _Title;  //直播讲座标题		
        private string _description;  //描述		
        private int _duration;  //直播时长，单位为分		
        private string _scheduleinfo;  //日程安排		
        private string _speakerinfo;  //开始主持人信息		
        private int _uiMode;  //UI模块，1：纯文本，2：图文，3：视频


        /// <summary>
        /// Returns this same instance, so a template or command parameter can reach the whole
        /// notice through a property path. The reference never changes, so it raises no
        /// notification of its own.
        /// </summary>
        public LiveNotice CurrentItem
        {
            get { return this; }
        }

        //播报员的头像		
        public string AnalystHeadImg
        {
            get
            {
                return _AnalystHeadImg;
            }
            set
            {
                // Each setter in this class stores the value and notifies unconditionally, even
                // when the new value equals the old one, so bound views refresh on every
                // assignment.
                _AnalystHeadImg = value;
                OnPropertyChanged("AnalystHeadImg");
            }
        }

        //播报员Id		
        public int AnalystId
        {
            get
            {
                return _AnalystId;
            }
            set
            {
                _AnalystId = value;
                OnPropertyChanged("AnalystId");
            }
        }
        //播报员昵称		
        public string AnalystNickName
        {
            get
            {
                return _AnalystNickName;
            }
            set
            {
                _AnalystNickName = value;
                OnPropertyChanged("AnalystNickName");
            }
        }
        //结束时间		
        public long EndTime
        {
            get
            {
                return _EndTime;
            }
            set
            {
                _EndTime = value;
                OnPropertyChanged("EndTime");
            }
        }

        //直播室		
        public int LiveId
        {
            get
            {
                return _LiveId;
            }
            set
            {
                _LiveId = value;
                OnPropertyChanged("LiveId");
            }
        }
        //直播讲座室解说密码		
        public string LiveRoomAnalystPassword
        {
            get
            {
                return _LiveRoomAnalystPassword;
            }
            set
            {
                _LiveRoomAnalystPassword = value;
                OnPropertyChanged("LiveRoomAnalystPassword");
            }
        }
        //直播视频房间Id		
        public int LiveVideoRoomId
        {
            get
            {
                return _LiveVideoRoomId;
            }
            set
            {
                _LiveVideoRoomId = value;
                OnPropertyChanged("LiveVideoRoomId");
            }
        }

        /// <summary>
        /// StartTime goes through Time.UnixLongToDateTime and then a four-digit-year, 24-hour
        /// pattern. With no format provider, "/" becomes the current culture's date separator.
        /// Setting StartTime notifies this string too.
        /// </summary>
        public string StartTimeString
        {
            get
            {
                return String.Format("{0:yyyy/MM/dd HH:mm:ss}", Time.UnixLongToDateTime(StartTime));
            }
        }
        /// <summary>
        /// Holds the raw long that Time.UnixLongToDateTime turns into a DateTime for display; the
        /// setter keeps the value unchanged.
        /// </summary>
        public long StartTime
        {
            get
            {
                return _StartTime;
            }
            set
            {
                // Both names are raised because StartTimeString has no setter and is derived from
                // this field. Without the second call, a bound date label would keep showing the
                // previous time.
                _StartTime = value;
                OnPropertyChanged("StartTime");
                OnPropertyChanged("StartTimeString");
            }
        }
        //直播讲座标题		
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                OnPropertyChanged("Title");
            }
        }


        /// <summary>
        /// 课程录制信息列表
        /// </summary>
        private List<CourseRecordInfo> _CourseList = new List<CourseRecordInfo>();
    }
}
