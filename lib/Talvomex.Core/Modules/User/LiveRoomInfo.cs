namespace Talvomex.Modules.User
{
    /// <summary>
    /// A room the user may broadcast in: their own or one they were invited to.
    /// </summary>
    public class LiveRoomInfo
    {
        public int RoomId { get; set; }

        public int LiveId { get; set; }

        public string Title { get; set; }

        public string HeadImage { get; set; }

        public string NoticeContent { get; set; }

        // The room's owner, who invites the lecturers.
        public int InviterId { get; set; }

        // GlobalDefines.HdTrialStatus.
        public int ApplyStatus { get; set; }

        // BroadcastMode.
        public int mode { get; set; }
    }

    public enum BroadcastMode
    {
        PCMode = 0,
        PhoneMode = 1,
        Hd = 2
    }

    public enum RoomType
    {
        我的直播间 = 0,
        邀请我的直播间 = 1
    }
}
