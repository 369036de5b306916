namespace Talvomex.Model.Unit
{
    /// <summary>
    /// The signed-in user.
    /// </summary>
    public class UintCell
    {
        public int UserId { get; set; }

        public string NickName { get; set; }

        public string HeadImg { get; set; }
    }

    /// <summary>
    /// The analyst's rank as the backend reports it; the client only keeps it.
    /// </summary>
    public class AnalystsRankInfo
    {
    }

    public enum ManageAnalystType
    {
        InviteAnalyst = 1,
        DeleteAnalyst = 2
    }

    public interface IResponseQueryAnalyst
    {
        int AnalystId { get; }

        string NickName { get; }
    }

    public class RequestQuerySpecialAnalyst
    {
        public int OwnerId { get; set; }

        public string KeyQuery { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }
    }

    public class ResponseQueryAllAnalysts : IResponseQueryAnalyst
    {
        public int AnalystId { get; set; }

        public string NickName { get; set; }
    }

    public class ResponseQueryAnalystInRoom : IResponseQueryAnalyst
    {
        public int AnalystId { get; set; }

        public string NickName { get; set; }
    }

    /// <summary>
    /// An invitation to lecture in another analyst's room.
    /// </summary>
    public class InviteMeRoomInfo
    {
        public int RoomId { get; set; }

        public int LiveId { get; set; }

        public string Title { get; set; }

        public string HeadImage { get; set; }

        public int NoticeId { get; set; }

        public string NoticeContent { get; set; }

        public string NickName { get; set; }

        public int InviterId { get; set; }

        public int InvitedId { get; set; }
    }

    /// <summary>
    /// The notice that the user's lecturer role in a room was removed.
    /// </summary>
    public class InviteLecturerInfo
    {
        public int RoomId { get; set; }
    }
}
