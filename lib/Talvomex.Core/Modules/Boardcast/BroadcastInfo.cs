using System;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.User;

namespace Talvomex.Modules.Boardcast
{
    /// <summary>
    /// The local broadcast state and entering rooms.
    /// </summary>
    public class BroadcastInfo
    {
        private static readonly BroadcastInfo instance = new BroadcastInfo();
        private BroadcastState currentBroadcastState;

        public static BroadcastInfo GetInstance
        {
            get { return instance; }
        }

        public event EventHandler<GenericEventArgs<BroadcastState>> BroadcastStateHandler;

        /// <summary>
        /// Raised, on the notice thread, once an entered room's info, users and chat have arrived.
        /// </summary>
        public event EventHandler<GenericEventArgs<RoomManager>> RequestEnterRoomHandler;

        /// <summary>
        /// Raises BroadcastStateHandler when the value changes.
        /// </summary>
        public BroadcastState CurrentBroadcastState
        {
            get { return currentBroadcastState; }
            set
            {
                if (currentBroadcastState == value)
                {
                    return;
                }
                currentBroadcastState = value;
                var handler = BroadcastStateHandler;
                if (handler != null)
                {
                    handler(this, new GenericEventArgs<BroadcastState>(value));
                }
            }
        }

        /// <summary>
        /// Enters the room (null: the user's own room). It becomes the active room; RequestEnterRoomHandler follows.
        /// isHd does not change the request: the views choose the HD or text room.
        /// </summary>
        public void RequestEnterRoom(LiveRoomInfo room, bool isHd = false)
        {
            try
            {
                if (room == null)
                {
                    room = BroadcastRoomApi.GetMyRoom();
                }
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("获取自己的直播间失败：" + e.Message);
                return;
            }
            var requestData = RequestData.GetInstance;
            var manager = new RoomManager { IsSwitchRoom = ActiveRoomInfo.GetInstance.IsInRoom };
            requestData.GetRoomInfoHandler += manager.OnGetRoomInfo;
            requestData.UpdateUserListHandler += manager.OnUpdateUserList;
            requestData.ReceivedRoomChatListHandler += manager.OnGetChatList;
            manager.Completed += (s, e) =>
            {
                requestData.GetRoomInfoHandler -= manager.OnGetRoomInfo;
                requestData.UpdateUserListHandler -= manager.OnUpdateUserList;
                requestData.ReceivedRoomChatListHandler -= manager.OnGetChatList;
                CurrentBroadcastState = BroadcastState.Enter;
                var handler = RequestEnterRoomHandler;
                if (handler != null)
                {
                    handler(this, new GenericEventArgs<RoomManager>(manager));
                }
            };
            ActiveRoomInfo.GetInstance.ActiveRoom = room;
            requestData.EnterRoom(room.RoomId);
        }

        /// <summary>
        /// The user's own room as a LiveRoomInfo, with the title, icon and notice of info.
        /// </summary>
        public LiveRoomInfo GetRoomInfo(ResponseBroadcastRoomInfo info)
        {
            var own = ActiveRoomInfo.GetInstance.MyLiveRoom ?? new LiveRoomInfo();
            return new LiveRoomInfo
            {
                RoomId = own.RoomId,
                LiveId = info.LiveId,
                Title = info.Title,
                HeadImage = info.RoomIco,
                NoticeContent = info.noticeCon,
                InviterId = AuthenticationUser.GetInstance.UserId,
                ApplyStatus = own.ApplyStatus,
                mode = own.mode
            };
        }
    }
}
