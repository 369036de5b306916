/*
 * Turns the notice connection into typed requests and typed events for the rest of the program.
 * Connect builds a ConnectionManager from the configured notice server address, logs in and blocks
 * until the login answer sets loggedIn. After that each request method sends one command through
 * Send, and OnDataReceived maps each incoming cmd to its event, or hands quotes and messages
 * straight to MarketData and MessageRepesitory. CurrentRoomId is shared by EnterRoom, LeaveRoom,
 * the room-bound sends and Login, which re-enters that room whenever the connection is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talvomex.Data.GlobalCache;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.Message;
using Talvomex.Modules.User;

namespace Talvomex.Data.AsyncTcpCommunicate
{
    /// <summary>
    /// Requests over the notice connection and the notices that arrive on it. Every event is raised on the
    /// connection's reader thread.
    /// </summary>
    public class RequestData
    {
        // Bar length in minutes by KLinePeriod number: 1 one minute, 2..5 5/15/30/60 minutes, 6 day, 7 week, 8 month.
        private static readonly int[] PeriodMinutes = { 1440, 1, 5, 15, 30, 60, 1440, 10080, 43200 };

        private static readonly RequestData instance = new RequestData();

        /// <summary>
        /// Set on the reader thread when the login answer arrives; Connect waits on it.
        /// </summary>
        private readonly ManualResetEventSlim loggedIn = new ManualResetEventSlim();
        /// <summary>
        /// Kept together with token so that Login can resend both when the connection is rebuilt.
        /// </summary>
        private int userId;
        private string token;
        private int loginCode;

        public static RequestData GetInstance
        {
            get { return instance; }
        }

        public ConnectionManager CurrentConnectionManager { get; private set; }

        public BroadcastMode BroadcastMode { get; set; }

        /// <summary>
        /// The room last entered over this connection, 0 for none.
        /// </summary>
        public int CurrentRoomId { get; private set; }

        public event EventHandler<PlayControlDataEventArgs> PlayControlHandler;
        public event EventHandler<RoommessageEventArgs> GetRoomInfoHandler;
        public event EventHandler<UserDataListEventArgs> UpdateUserListHandler;
        public event EventHandler<UserDataListEventArgs> RoomUserChangedHandler;
        public event EventHandler<GenericEventArgs<List<RoomChatInfo>>> ReceivedRoomChatListHandler;
        public event EventHandler<RaisePraiseEventArgs> RaisePraiseHandler;
        public event EventHandler<RaiseKickPlayerEventArgs> RaiseKickPlayerHandler;
        public event EventHandler HeartbeatHandler;
        public event EventHandler<KLineDataEventArgs> KLineDataReaded;
        public event EventHandler<KLineDataEventArgs> RealtimeKLineDataReaded;
        public event EventHandler<BroadcastRoomTimeInfoEventArgs> BroadcastRoomTimeInfoDataReaded;
        public event EventHandler<GenericEventArgs<InviteMeRoomInfo>> InviteAnalystInRoomHandler;
        public event EventHandler<GenericEventArgs<InviteLecturerInfo>> KickAnalystInRoomHandler;
        public event EventHandler<GenericEventArgs<BroadcastTypeData>> BroadcastTypeDataReaded;
        public event EventHandler<GenericEventArgs<CaptureScreenData>> CaptureScreenDataReaded;

        /// <summary>
        /// Opens the connection to the notice server of GlobalData.ServerList and logs in on it; throws when the
        /// server refuses or does not answer within 5 seconds.
        /// </summary>
        public void Connect(int userId, string token)
        {
            // Drops any earlier connection first; this also resets CurrentRoomId, so a fresh
            // Connect enters no room.
            Close();
            this.userId = userId;
            this.token = token;
            // The address is expected as host:port; without a colon address[1] throws, and a
            // non-numeric port makes int.Parse throw.
            var address = GlobalData.ServerList[ServerType.NoticeServer].Split(':');
            var manager = new ConnectionManager(address[0], int.Parse(address[1]));
            // Both handlers are attached before Connect starts the reader thread, so the login
            // answer cannot arrive unheard.
            manager.DataReceived += OnDataReceived;
            // After ReconnectToServer the new socket has no session, so Login resends the
            // credentials and re-enters CurrentRoomId.
            manager.Reconnected += (s, e) => Login();
            manager.Connect();
            // Set before Login, because Send goes through CurrentConnectionManager and drops the
            // message while it is null.
            CurrentConnectionManager = manager;
            // Reset before the login is sent, so a Set from an earlier login does not count as
            // this one's answer.
            loggedIn.Reset();
            Login();
            // Waits up to 5000 ms for the answer; a timeout or any Code other than 0 closes the
            // connection and throws. A SocketException from manager.Connect, when the server
            // cannot be reached, passes through unchanged.
            if (!loggedIn.Wait(5000) || loginCode != 0)
            {
                Close();
                throw new IOException("通知服务器拒绝了登录。");
            }
        }

        /// <summary>
        /// ConnectionManager.ReconnectToServer does not come through here, which is why a rebuilt
        /// connection keeps and re-enters the room while a fresh Connect does not.
        /// </summary>
        public void Close()
        {
            if (CurrentConnectionManager != null)
            {
                CurrentConnectionManager.Close();
                CurrentConnectionManager = null;
            }
            CurrentRoomId = 0;
        }

        public void EnterRoom(int roomId)
        {
            // Recorded before sending so that the Login of a reconnect can enter it again.
            CurrentRoomId = roomId;
            Send("enter_room", new { RoomId = roomId });
        }

        public void LeaveRoom(int roomId)
        {
            // Leaving another room keeps the record: while in room 7, LeaveRoom(3) keeps
            // CurrentRoomId at 7 but still sends leave_room for 3.
            if (CurrentRoomId == roomId)
            {
                CurrentRoomId = 0;
            }
            Send("leave_room", new { RoomId = roomId });
        }

        /// <summary>
        /// Start, Stop or ExitBroadcast in the current room; the answer comes to everyone in it as PlayControlHandler.
        /// </summary>
        public void OperateBroadcast(OperateBroadcastType type, BroadcastMode mode)
        {
            Send("operate", new { Active = (int)type, Mode = (int)mode });
        }

        /// <summary>
        /// A Timer callback; the answer raises HeartbeatHandler.
        /// </summary>
        public void RequestHeartbeatTest(object state)
        {
            // Data is null, so the line sent is {"cmd":"heartbeat","data":null}.
            Send("heartbeat", null);
        }

        /// <summary>
        /// Asks for count bars of the period ending at end; the answer raises KLineDataReaded, and later bars of
        /// the same code and period raise RealtimeKLineDataReaded.
        /// </summary>
        public void RequestKLine(KLinePeriod period, string code, DateTime end, int count)
        {
            // Period numbers outside 1..8, including 0, fall back to entry 0, 1440 minutes; for
            // example period 3 sends Minutes 15 and period 9 sends 1440.
            var minutes = (int)period > 0 && (int)period < PeriodMinutes.Length ? PeriodMinutes[(int)period] : PeriodMinutes[0];
            Send("kline", new { Code = code, Minutes = minutes, End = end, Count = count });
        }

        public void SendCurrentBroadcastType(BroadcastType type)
        {
            // The type is serialized into a JSON string first, so it travels as text inside
            // BroadcastTypeData.Json.
            var json = HandleJson.SerializeJson(new CurrentBroadcastType { Type = type });
            // Bound to CurrentRoomId; with no room entered it goes out with RoomId 0.
            Send("display_type", new BroadcastTypeData { RoomId = CurrentRoomId, Json = json });
        }

        public void SendCaptureScreenData(byte[] jpeg)
        {
            // Json.NET writes a byte array as one base64 string, so the line is about a third
            // larger than the image.
            Send("capture", new CaptureScreenData { RoomId = CurrentRoomId, ImageBytes = jpeg });
        }

        private void Login()
        {
            Send("login", new { UserId = userId, Token = token });
            // A new connection is in no room until it enters again.
            if (CurrentRoomId != 0)
            {
                // Goes through EnterRoom, so the room is sent after the login line on the same
                // ordered connection.
                EnterRoom(CurrentRoomId);
            }
        }

        private void Send(string cmd, object data)
        {
            // Read once into a local, so a Close on another thread between the check and the call
            // cannot null it.
            var manager = CurrentConnectionManager;
            if (manager != null)
            {
                manager.Send(cmd, data);
            }
        }

        /// <summary>
        /// Runs on the reader thread. A cmd not listed is ignored, and a ToObject or handler
        /// exception is caught and logged by the read loop of ConnectionManager, which then goes on
        /// with the next line.
        /// </summary>
        private void OnDataReceived(object sender, GenericEventArgs<string, JToken> e)
        {
            var data = e.Data2;
            switch (e.Data1)
            {
                case "login":
                    // Read before Set, so Connect sees the code once its wait returns.
                    loginCode = (int)data["Code"];
                    loggedIn.Set();
                    break;
                case "play_control":
                    Raise(PlayControlHandler, new PlayControlDataEventArgs(data.ToObject<LiveSessionManagement>()));
                    break;
                case "room_info":
                    Raise(GetRoomInfoHandler, new RoommessageEventArgs(data.ToObject<RoomMessage>()));
                    break;
                case "user_list":
                    Raise(UpdateUserListHandler, new UserDataListEventArgs(data.ToObject<OnlineUsers>()));
                    break;
                case "user_changed":
                    Raise(RoomUserChangedHandler, new UserDataListEventArgs(data.ToObject<OnlineUsers>()));
                    break;
                case "chat_list":
                    Raise(ReceivedRoomChatListHandler, new GenericEventArgs<List<RoomChatInfo>>(data.ToObject<List<RoomChatInfo>>()));
                    break;
                case "praise":
                    Raise(RaisePraiseHandler, new RaisePraiseEventArgs(data.ToObject<RaisePraise>()));
                    break;
                case "kick_player":
                    Raise(RaiseKickPlayerHandler, new RaiseKickPlayerEventArgs(data.ToObject<RaiseKickPlayer>()));
                    break;
                case "heartbeat":
                    Raise(HeartbeatHandler, EventArgs.Empty);
                    break;
                case "kline":
                    // A full answer carries its bars under Bars and a realtime update carries one
                    // bar under Bar; both pass through Bars to get local times.
                    Raise(KLineDataReaded, new KLineDataEventArgs(Bars(data["Bars"].ToObject<List<KLineData>>())));
                    break;
                case "kline_rt":
                    Raise(RealtimeKLineDataReaded, new KLineDataEventArgs(Bars(new List<KLineData> { data["Bar"].ToObject<KLineData>() })));
                    break;
                case "room_time":
                    Raise(BroadcastRoomTimeInfoDataReaded, new BroadcastRoomTimeInfoEventArgs(data.ToObject<BroadcastRoomTimeInfo>()));
                    break;
                case "invite":
                    Raise(InviteAnalystInRoomHandler, new GenericEventArgs<InviteMeRoomInfo>(data.ToObject<InviteMeRoomInfo>()));
                    break;
                case "kick_analyst":
                    Raise(KickAnalystInRoomHandler, new GenericEventArgs<InviteLecturerInfo>(data.ToObject<InviteLecturerInfo>()));
                    break;
                case "display_type":
                    Raise(BroadcastTypeDataReaded, new GenericEventArgs<BroadcastTypeData>(data.ToObject<BroadcastTypeData>()));
                    break;
                case "capture":
                    Raise(CaptureScreenDataReaded, new GenericEventArgs<CaptureScreenData>(data.ToObject<CaptureScreenData>()));
                    break;
                case "quotes":
                    // Only stocks are passed; the markets argument is null for these updates.
                    MarketData.GetInstance.Update(null, data.ToObject<List<StockItem>>());
                    break;
                case "message":
                    MessageRepesitory.GetInstance.OnMessage(data.ToObject<UserMessage>());
                    break;
            }
        }

        // The server's bar times are UTC.
        private static List<KLineData> Bars(List<KLineData> bars)
        {
            // Changes the list in place and returns the same list. A time that Json.NET read
            // without a zone has Kind Unspecified, which ToLocalTime treats as UTC.
            bars.ForEach(b => b.Time = b.Time.ToLocalTime());
            return bars;
        }

        /// <summary>
        /// The handler is passed by value, so the null check and the call use the same delegate
        /// even if a subscriber leaves in between.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void Raise(EventHandler handler, EventArgs args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
