/*
 * Carries one room invitation: who invited whom, to which room and live session, and the notice
 * text to show. Only IsAccept and AcceptFlag raise change notifications. Changing the
 * auto-properties after binding does not update the view.
 */
using Talvomex.Infrastructure.Common;

namespace Talvomex.ViewModels
{
    public class InviteRoomViewModel : ViewModelBase
    {
        private bool acceptFlag;

        public string HeadImage { get; set; }

        public string Title { get; set; }

        public int RoomId { get; set; }

        public int LiveId { get; set; }

        public int NoticeId { get; set; }

        public string NoticeContent { get; set; }

        public string NickName { get; set; }

        public int InviterId { get; set; }

        public int InvitedId { get; set; }

        private bool isAccept;
        public bool IsAccept
        {
            get { return isAccept; }
            set 
            { 
                isAccept = value;
                this.OnPropertyChanged("IsAccept");
            }
        }

        public bool AcceptFlag
        {
            get { return acceptFlag; }
            set 
            { 
                acceptFlag = value;
                this.OnPropertyChanged("AcceptFlag");
            }
        }

    }
}
