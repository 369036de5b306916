/*
 * Defines the event-argument types that RequestData builds from server notices, and the plain
 * classes that Json.NET fills from a notice's data. Each argument type takes its payload in its
 * constructor and exposes it through a property with a private setter, so a handler cannot swap
 * the payload for later handlers.
 */
using System;
using System.Collections.Generic;
using Talvomex.Model.Unit;

namespace Talvomex.Data.AsyncTcpCommunicate
{
    // The notices that RequestData raises, and the small wire classes only these notices carry.

    public class PlayControlDataEventArgs : EventArgs
    {
        public PlayControlDataEventArgs(LiveSessionManagement operateData)
        {
            OperateData = operateData;
        }

        public LiveSessionManagement OperateData { get; private set; }
    }

    public class RoommessageEventArgs : EventArgs
    {
        public RoommessageEventArgs(RoomMessage roomInfoData)
        {
            RoomInfoData = roomInfoData;
        }

        public RoomMessage RoomInfoData { get; private set; }
    }

    public class UserDataListEventArgs : EventArgs
    {
        public UserDataListEventArgs(OnlineUsers userListData)
        {
            UserListData = userListData;
        }

        public OnlineUsers UserListData { get; private set; }
    }

    public class RaisePraiseEventArgs : EventArgs
    {
        public RaisePraiseEventArgs(RaisePraise raisePraiseData)
        {
            RaisePraiseData = raisePraiseData;
        }

        public RaisePraise RaisePraiseData { get; private set; }
    }

    public class RaiseKickPlayerEventArgs : EventArgs
    {
        public RaiseKickPlayerEventArgs(RaiseKickPlayer raiseKickPlayerData)
        {
            RaiseKickPlayerData = raiseKickPlayerData;
        }

        public RaiseKickPlayer RaiseKickPlayerData { get; private set; }
    }

    public class BroadcastRoomTimeInfoEventArgs : EventArgs
    {
        public BroadcastRoomTimeInfoEventArgs(BroadcastRoomTimeInfo data)
        {
            Data = data;
        }

        public BroadcastRoomTimeInfo Data { get; private set; }
    }

    public class KLineDataEventArgs : EventArgs
    {
        public KLineDataEventArgs(List<KLineData> data)
        {
            Data = data;
        }

        /// <summary>
        /// RequestData converts each bar's Time from UTC to local time before this is built.
        /// </summary>
        public List<KLineData> Data { get; private set; }
    }

    /// <summary>
    /// A listener removed from a room.
    /// </summary>
    public class RaiseKickPlayer
    {
        /// <summary>
        /// Filled by property name from the data of a kick_player notice.
        /// </summary>
        public int RoomId { get; set; }

        /// <summary>
        /// A long, unlike RoomId, so the JSON number may exceed the int range.
        /// </summary>
        public long KickedPlayId { get; set; }
    }

    /// <summary>
    /// How long a room has been on air, as "h:mm:ss".
    /// </summary>
    public class BroadcastRoomTimeInfo
    {
        public int RoomId { get; set; }

        /// <summary>
        /// Kept as the server's text; nothing here parses it into a TimeSpan.
        /// </summary>
        public string Time { get; set; }
    }

    public class RoomChatInfo
    {
        public int UserId { get; set; }

        public string NickName { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// Taken as Json.NET reads it; unlike K-line bars, RequestData does not convert it to local
        /// time.
        /// </summary>
        public DateTime Time { get; set; }
    }
}
