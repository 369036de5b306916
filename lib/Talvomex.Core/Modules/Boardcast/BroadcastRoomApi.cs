using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.DataApi;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.User;

namespace Talvomex.Modules.Boardcast
{
    /// <summary>
    /// Rooms and their lecturers. Failures throw with the backend's message.
    /// </summary>
    public static class BroadcastRoomApiWrapper
    {
        public static void RequestLeaveRoom(int roomId)
        {
            RequestData.GetInstance.LeaveRoom(roomId);
            var active = ActiveRoomInfo.GetInstance.ActiveRoom;
            if (active != null && active.RoomId == roomId)
            {
                BroadcastInfo.GetInstance.CurrentBroadcastState = BroadcastState.None;
            }
        }

        /// <summary>
        /// Every analyst but the owner, a page at a time.
        /// </summary>
        public static List<ResponseQueryAllAnalysts> GetAllAnalysts(RequestQuerySpecialAnalyst query)
        {
            return HttpApi.Post<List<ResponseQueryAllAnalysts>>("analysts/all", query);
        }

        /// <summary>
        /// The lecturers of the owner's room, and the analysts invited there.
        /// </summary>
        public static List<ResponseQueryAnalystInRoom> GetAllAnalystsInRoom(RequestQuerySpecialAnalyst query)
        {
            return HttpApi.Post<List<ResponseQueryAnalystInRoom>>("analysts/room", query);
        }

        /// <summary>
        /// Analysts whose nickname or account holds KeyQuery.
        /// </summary>
        public static List<ResponseQueryAllAnalysts> SearchAnalysts(RequestQuerySpecialAnalyst query)
        {
            return HttpApi.Post<List<ResponseQueryAllAnalysts>>("analysts/search", query);
        }

        /// <summary>
        /// Invites analysts ("[7,12]") to the user's own room, or removes them, with the given identity. The
        /// invited analyst's client gets InviteAnalystInRoomHandler, a removed one KickAnalystInRoomHandler.
        /// </summary>
        public static bool ManageAnalystInRoom(ManageAnalystType type, string analystIds, int identity)
        {
            return HttpApi.Post<bool>("analysts/manage", new { Type = (int)type, AnalystIds = analystIds, Identity = identity });
        }
    }

    /// <summary>
    /// The user's own room, the rooms they lecture in and the invitations. Failures throw with the backend's message.
    /// </summary>
    public static class BroadcastRoomApi
    {
        /// <summary>
        /// Saves the own room's settings; MyRoom (and the active room, if it is this one) then shows them.
        /// </summary>
        public static bool SetRoom(AnalystRoomSettingInfo info)
        {
            var room = Remember(HttpApi.Post<JObject>("rooms/set", info));
            var active = ActiveRoomInfo.GetInstance.ActiveRoom;
            if (active != null && active.LiveId == room.LiveId)
            {
                active.Title = room.Title;
                active.HeadImage = room.HeadImage;
                active.NoticeContent = room.NoticeContent;
            }
            return true;
        }

        /// <summary>
        /// The user's own room; also kept as ActiveRoomInfo.MyRoom.
        /// </summary>
        public static LiveRoomInfo GetMyRoom()
        {
            return Remember(HttpApi.Get<JObject>("rooms/my"));
        }

        /// <summary>
        /// The rooms where the user is a lecturer.
        /// </summary>
        public static List<LiveRoomInfo> GetInvitedRooms()
        {
            return HttpApi.Get<List<LiveRoomInfo>>("rooms/invited");
        }

        /// <summary>
        /// The invitations not yet accepted or refused.
        /// </summary>
        public static List<InviteMeRoomInfo> GetInvitations()
        {
            return HttpApi.Get<List<InviteMeRoomInfo>>("invites");
        }

        /// <summary>
        /// Accepts an invitation; returns the room the user now lectures in.
        /// </summary>
        public static LiveRoomInfo AcceptInvitation(int roomId)
        {
            return HttpApi.Post<LiveRoomInfo>("invites/accept", new { RoomId = roomId });
        }

        public static void RefuseInvitation(int roomId)
        {
            HttpApi.Post<object>("invites/refuse", new { RoomId = roomId });
        }

        /// <summary>
        /// Applies for the room's HD trial; returns the backend's answer. The room's ApplyStatus is the
        /// backend's to change, not this call's.
        /// </summary>
        public static string ApplyForTrial(int roomId)
        {
            return HttpApi.Post<string>("rooms/trial", new { RoomId = roomId });
        }

        private static LiveRoomInfo Remember(JObject room)
        {
            var live = room.ToObject<LiveRoomInfo>();
            ActiveRoomInfo.GetInstance.MyRoom = room.ToObject<ResponseBroadcastRoomInfo>();
            ActiveRoomInfo.GetInstance.MyLiveRoom = live;
            return live;
        }
    }
}
