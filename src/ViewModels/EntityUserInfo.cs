/*
 * Bindable view of one user in a live room, holding identity, session, device and status values
 * plus a head picture. Every setter stores its value and raises a notification under its own
 * property name. Headimg also refreshes HeadBitmapImage so that a bound image reloads. When no
 * head image URL is set, the picture falls back to the one the user cache returns for the account.
 */
using System;
using Talvomex.Infrastructure.Common;
using System.Windows.Media.Imaging;
using Talvomex.Data.GlobalCache;

namespace Talvomex.ViewModels
{
    public class EntityUserInfo : ViewModelBase
    {
        /// <summary>
        /// SidebarInfoViewModel matches list entries by this value, so it acts as the identity of a
        /// user in the audience list.
        /// </summary>
        private long account;
        public long Account
        {
            get { return account; }
            set
            {
                account = value;
                OnPropertyChanged("Account");
            }
        }

        private string nickname;
        public string Nickname
        {
            get { return nickname; }
            set
            {
                nickname = value;
                OnPropertyChanged("Nickname");
            }
        }
        private string token;
        public string Token
        {
            get { return token; }
            set
            {
                token = value;
                OnPropertyChanged("Token");
            }
        }

        private string device;

        public string Device
        {
            get { return device; }
            set
            {
                device = value;
                OnPropertyChanged("Device");
            }
        }

        private string deviceNo;

        public string DeviceNo
        {
            get { return deviceNo; }
            set
            {
                deviceNo = value;
                OnPropertyChanged("DeviceNo");
            }
        }

        /// <summary>
        /// SidebarInfoViewModel compares this against EnumUserStatus values to decide whether a
        /// user is added to the list or removed from it.
        /// </summary>
        private int status;
        public int Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        private int statusTime;
        public int StatusTime
        {
            get { return statusTime; }
            set
            {
                statusTime = value;
                OnPropertyChanged("StatusTime");
            }
        }

        private int identity;
        public int Identity
        {
            get { return identity; }
            set
            {
                identity = value;
                OnPropertyChanged("Identity");
            }
        }

        private string headimg;
        public string Headimg
        {
            get { return headimg; }
            set
            {
                headimg = value;
                OnPropertyChanged("Headimg");
                OnPropertyChanged("HeadBitmapImage");
            }
        }

        //获取头像
        public BitmapImage HeadBitmapImage
        {
            // This is rebuilt on every read and fetches the image over HTTP each time. Setting
            // Headimg notifies this property too.
            get
            {
                // A null or empty Headimg falls back to the cached image for the account. The long
                // Account is cast to int for that lookup, which in an unchecked context keeps only
                // its low 32 bits.
                String headImgUrl = String.IsNullOrEmpty(Headimg)
                    ? UserInfo.GetInstance.GetUserHeadImage((int)Account)
                    : Headimg;
                return CommonFuntions.GetHeadImageByHttp(headImgUrl);
            }
        }
    }
}
