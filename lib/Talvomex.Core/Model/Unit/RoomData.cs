using System.Collections.Generic;
using Talvomex.Infrastructure.GlobalDefines;

namespace Talvomex.Model.Unit
{
    // Wire classes of a room as the server sends them; lower-case names are the server's fields.

    /// <summary>
    /// A room's live state.
    /// </summary>
    public class RoomMessage
    {
        // The lecturer on air, 0 for none.
        public int curr_lecturer { get; set; }

        // RoomStatus.
        public int status { get; set; }

        // BroadcastMode.
        public int mode { get; set; }

        public int praises { get; set; }

        // Milliseconds between two screen frames sent to listeners.
        public int frequency { get; set; }
    }

    /// <summary>
    /// The answer to a broadcast operation: Json holds a ResponseOperateLive.
    /// </summary>
    public class LiveSessionManagement
    {
        // 0 for success.
        public int Code { get; set; }

        public string Msg { get; set; }

        public int RoomNumber { get; set; }

        public string Json { get; set; }
    }

    public class ResponseOperateLive
    {
        // OperateBroadcastType.
        public int active { get; set; }

        public int operatorId { get; set; }
    }

    /// <summary>
    /// The settings of the user's own room.
    /// </summary>
    public class ResponseBroadcastRoomInfo
    {
        public int LiveId { get; set; }

        public string Title { get; set; }

        public string RoomIco { get; set; }

        public string OrgRoomIco { get; set; }

        public bool isOpenPassword { get; set; }

        public string assistantToken { get; set; }

        public string noticeCon { get; set; }
    }

    /// <summary>
    /// The settings sent to save a room.
    /// </summary>
    public class AnalystRoomSettingInfo
    {
        public int AnalystId { get; set; }

        public int LiveId { get; set; }

        public string Title { get; set; }

        public string OrginalRoomIco { get; set; }

        public string ThumbnailRoomIco { get; set; }

        public bool HasPassword { get; set; }

        public string Password { get; set; }

        public string Description { get; set; }

        public string Notice { get; set; }

        public string Version { get; set; }
    }

    public class RaisePraise
    {
        // The room's total.
        public int Count { get; set; }
    }

    public enum EnumUserStatus
    {
        InLive = 1,
        GoneOut = 2,
        Kicked = 3
    }

    public class AudienceUserInfo
    {
        public long account { get; set; }

        public string nickname { get; set; }

        public string headimg { get; set; }

        // EnumUserStatus.
        public int status { get; set; }

        public int identity { get; set; }
    }

    public class OnlineUsers
    {
        public int count { get; set; }

        public List<AudienceUserInfo> line_users { get; set; }
    }

    /// <summary>
    /// A display-type notice: Json holds a CurrentBroadcastType.
    /// </summary>
    public class BroadcastTypeData
    {
        public int RoomId { get; set; }

        public string Json { get; set; }
    }

    public class CurrentBroadcastType
    {
        public BroadcastType Type { get; set; }
    }

    /// <summary>
    /// A JPEG screen frame sent to a room's listeners.
    /// </summary>
    public class CaptureScreenData
    {
        public int RoomId { get; set; }

        public byte[] ImageBytes { get; set; }
    }
}
