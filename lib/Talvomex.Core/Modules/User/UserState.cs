using System;
using System.Collections.Generic;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Model.Unit;
using Talvomex.Model.Unit.sys_ClassLib;
using Talvomex.Modules.Boardcast;

namespace Talvomex.Modules.User
{
    /// <summary>
    /// The signed-in user.
    /// </summary>
    public class AuthenticationUser
    {
        private static readonly AuthenticationUser instance = new AuthenticationUser();

        public static AuthenticationUser GetInstance
        {
            get { return instance; }
        }

        public UintCell User { get; set; }

        public int UserId { get; set; }

        /// <summary>
        /// The backend's session token, sent with every call.
        /// </summary>
        public string Token { get; set; }

        public sys_UsersAnalystsInfo AnalystsInfo { get; set; }

        public AnalystsRankInfo AnalystsRankInfo { get; set; }
    }

    /// <summary>
    /// The room the user is in and the settings of the user's own room.
    /// </summary>
    public class ActiveRoomInfo
    {
        private static readonly ActiveRoomInfo instance = new ActiveRoomInfo();

        public static ActiveRoomInfo GetInstance
        {
            get { return instance; }
        }

        public LiveRoomInfo ActiveRoom { get; set; }

        public ResponseBroadcastRoomInfo MyRoom { get; set; }

        /// <summary>
        /// A room view is open.
        /// </summary>
        public bool IsInRoom { get; set; }

        // The user's own room as a LiveRoomInfo, kept beside MyRoom.
        internal LiveRoomInfo MyLiveRoom { get; set; }

        public void LeaveRoom()
        {
            if (ActiveRoom != null)
            {
                BroadcastRoomApiWrapper.RequestLeaveRoom(ActiveRoom.RoomId);
            }
            ActiveRoom = null;
            IsInRoom = false;
        }
    }

    /// <summary>
    /// Collects a room's info, user list and chat as they arrive after entering it.
    /// </summary>
    public class RoomManager
    {
        public RoomMessage RoomInfo { get; set; }

        public OnlineUsers Users { get; set; }

        public List<RoomChatInfo> ChatList { get; set; }

        /// <summary>
        /// The room was entered while a room view was open, so that view is reused.
        /// </summary>
        public bool IsSwitchRoom { get; set; }

        // Raised once all three have arrived.
        internal event EventHandler Completed;

        public void OnGetRoomInfo(object sender, RoommessageEventArgs e)
        {
            RoomInfo = e.RoomInfoData;
            CheckCompleted();
        }

        public void OnUpdateUserList(object sender, UserDataListEventArgs e)
        {
            Users = e.UserListData;
            CheckCompleted();
        }

        public void OnGetChatList(object sender, GenericEventArgs<List<RoomChatInfo>> e)
        {
            ChatList = e.Data;
            CheckCompleted();
        }

        private void CheckCompleted()
        {
            var handler = Completed;
            if (RoomInfo != null && Users != null && ChatList != null && handler != null)
            {
                Completed = null;
                handler(this, EventArgs.Empty);
            }
        }
    }
}
