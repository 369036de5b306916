// Stands in for the company's backend (not available here): the TCP notice server, one connection per
// logged-in client, newline-delimited JSON {"cmd": ..., "data": ...} both ways.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Talvomex.Server
{
    public class Session
    {
        public int UserId;
        public int RoomId;
        // K-line code, period (minutes) and last bar sent, for realtime bars.
        public string KCode;
        public int KMinutes;
        public string KLast;
        public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>();
    }

    public partial class BackendServer
    {
        private TcpListener notices;
        private Timer ticker;
        private long lastMinute;
        private readonly List<Session> sessions = new List<Session>();

        private void StartNotices()
        {
            notices = new TcpListener(IPAddress.Loopback, Port + 1);
            notices.Start();
            lastMinute = MarketFeed.MinuteOf(DateTime.UtcNow);
            ticker = new Timer(_ => Tick(), null, 1000, 1000);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await notices.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void StopNotices()
        {
            ticker?.Dispose();
            notices?.Stop();
            lock (gate)
            {
                sessions.ForEach(s => s.Outbox.Writer.TryComplete());
            }
        }

        private async Task Serve(TcpClient client)
        {
            var session = new Session();
            lock (gate)
            {
                sessions.Add(session);
            }
            using (client)
            {
                var stream = client.GetStream();
                var writer = Task.Run(async () =>
                {
                    await foreach (var line in session.Outbox.Reader.ReadAllAsync())
                    {
                        var bytes = Encoding.UTF8.GetBytes(line + "\n");
                        await stream.WriteAsync(bytes, 0, bytes.Length);
                    }
                });
                try
                {
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        var message = JsonNode.Parse(line, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject;
                        var data = message["data"] as JsonObject ?? new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
                        lock (gate)
                        {
                            Command(session, (string)message["cmd"], data);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is ObjectDisposedException)
                {
                    // Connection lost or garbage: the session ends.
                }
                lock (gate)
                {
                    Leave(session);
                    sessions.Remove(session);
                    session.Outbox.Writer.TryComplete();
                }
                try
                {
                    await writer;
                }
                catch (Exception)
                {
                }
            }
        }

        private static string Line(string cmd, object data)
        {
            return JsonSerializer.Serialize(new { cmd, data }, JsonOptions);
        }

        private void Push(IEnumerable<Session> to, string cmd, object data)
        {
            var line = Line(cmd, data);
            foreach (var s in to.ToList())
            {
                s.Outbox.Writer.TryWrite(line);
            }
        }

        private void PushToUser(int userId, string cmd, object data)
        {
            Push(sessions.Where(s => s.UserId == userId), cmd, data);
        }

        private void Command(Session s, string cmd, JsonObject d)
        {
            if (cmd == "login")
            {
                s.UserId = tokens.TryGetValue(Str(d, "Token"), out var id) && id == Int(d, "UserId") ? id : 0;
                Push(new[] { s }, "login", new { Code = s.UserId == 0 ? 1 : 0 });
                return;
            }
            if (s.UserId == 0)
            {
                return;
            }
            var room = seed.Rooms.FirstOrDefault(x => x.RoomId == s.RoomId);
            switch (cmd)
            {
                case "heartbeat":
                    Push(new[] { s }, "heartbeat", new { Time = DateTime.Now });
                    break;
                case "enter_room":
                    Enter(s, Int(d, "RoomId"));
                    break;
                case "leave_room":
                    Leave(s);
                    break;
                case "operate":
                    if (room != null)
                    {
                        Operate(s, room, Int(d, "Active"), Int(d, "Mode"));
                    }
                    break;
                case "display_type":
                case "capture":
                    if (room != null)
                    {
                        // Relayed to everyone else in the room, stamped with the room.
                        d["RoomId"] = room.RoomId;
                        Push(room.Members.Where(m => m != s), cmd, d.DeepClone());
                    }
                    break;
                case "kline":
                    {
                        s.KCode = Str(d, "Code");
                        s.KMinutes = Math.Max(1, Int(d, "Minutes"));
                        var end = d["End"] != null ? DateTimeOffset.Parse(Str(d, "End")).UtcDateTime : DateTime.UtcNow;
                        var bars = feed.Bars(s.KCode, s.KMinutes, end, Math.Max(1, Int(d, "Count")));
                        s.KLast = bars.Count > 0 ? JsonSerializer.Serialize(bars[bars.Count - 1], JsonOptions) : null;
                        Push(new[] { s }, "kline", new { Code = s.KCode, Bars = bars });
                    }
                    break;
            }
        }

        private void Enter(Session s, int roomId)
        {
            var room = seed.Rooms.FirstOrDefault(x => x.RoomId == roomId);
            if (room == null)
            {
                return;
            }
            Leave(s);
            var known = room.Members.Any(m => m.UserId == s.UserId);
            room.Members.Add(s);
            s.RoomId = roomId;
            Push(new[] { s }, "room_info", RoomMessage(room));
            Push(new[] { s }, "user_list", Users(room, room.Members.Select(m => m.UserId).Distinct(), 1));
            Push(new[] { s }, "chat_list", room.Chat);
            if (!known)
            {
                Push(room.Members.Where(m => m.UserId != s.UserId), "user_changed", Users(room, new[] { s.UserId }, 1));
            }
        }

        private void Leave(Session s)
        {
            var room = seed.Rooms.FirstOrDefault(x => x.RoomId == s.RoomId);
            s.RoomId = 0;
            if (room == null || !room.Members.Remove(s) || room.Members.Any(m => m.UserId == s.UserId))
            {
                return;
            }
            Push(room.Members, "user_changed", Users(room, new[] { s.UserId }, 2));
            // A host gone while on air pauses the room until they start again.
            if (room.CurrLecturer == s.UserId && room.Status == 1)
            {
                room.Status = 2;
                room.Aired += DateTime.Now - room.LiveSince.Value;
                room.LiveSince = null;
                PlayControl(room, room.Members, 0, "", 5, s.UserId);
            }
        }

        private void Operate(Session s, Room room, int active, int mode)
        {
            // Another lecturer holds the room while on air or paused.
            if (room.CurrLecturer != 0 && room.CurrLecturer != s.UserId)
            {
                PlayControl(room, new[] { s }, 1, "其他讲师正在直播。", 0, s.UserId);
                return;
            }
            // An HD start (mode 2) needs the room's HD trial (ApplyStatus 1 or 3).
            if (active == 1 && mode == 2 && room.ApplyStatus != 1 && room.ApplyStatus != 3)
            {
                PlayControl(room, new[] { s }, 1, "当前房间没有超清直播权限。", 0, s.UserId);
                return;
            }
            if (active == 1)
            {
                room.CurrLecturer = s.UserId;
                room.Mode = mode;
                room.LiveSince = room.Status == 1 ? room.LiveSince : DateTime.Now;
                room.Status = 1;
                PlayControl(room, room.Members, 0, "", 4, s.UserId);
            }
            else if (active == 2 || active == 3)
            {
                room.CurrLecturer = 0;
                room.Status = 0;
                room.LiveSince = null;
                room.Aired = TimeSpan.Zero;
                PlayControl(room, room.Members, 0, "", 6, s.UserId);
            }
        }

        // LiveSessionManagement whose Json is a ResponseOperateLive (active: 4 Started, 5 Paused, 6 Stoped).
        private void PlayControl(Room room, IEnumerable<Session> to, int code, string msg, int active, int operatorId)
        {
            var json = JsonSerializer.Serialize(new { active, operatorId });
            Push(to, "play_control", new { Code = code, Msg = msg, RoomNumber = room.RoomId, Json = json });
        }

        private object RoomMessage(Room x)
        {
            return new { RoomId = x.RoomId, curr_lecturer = x.CurrLecturer, status = x.Status, mode = x.Mode, praises = x.Praises, frequency = x.Frequency };
        }

        // OnlineUsers; identity 2 owner, 4 lecturer, 0 listener; status 1 in, 2 gone out.
        private object Users(Room room, IEnumerable<int> ids, int status)
        {
            var list = ids.Select(UserOf).Select(u => new
            {
                account = (long)u.Id, nickname = u.NickName, headimg = u.HeadImg, status,
                identity = u.Id == room.OwnerId ? 2 : room.Lecturers.GetValueOrDefault(u.Id)
            }).ToList();
            return new { RoomId = room.RoomId, count = room.Members.Select(m => m.UserId).Distinct().Count(), line_users = list };
        }

        // Each second: air time to listeners; each new minute: quotes to everyone and realtime bars.
        private void Tick()
        {
            lock (gate)
            {
                foreach (var room in seed.Rooms.Where(x => x.Status == 1 && x.LiveSince != null))
                {
                    var aired = room.Aired + (DateTime.Now - room.LiveSince.Value);
                    var time = string.Format("{0}:{1:mm\\:ss}", (int)aired.TotalHours, aired);
                    Push(room.Members.Where(m => m.UserId != room.CurrLecturer), "room_time", new { RoomId = room.RoomId, Time = time });
                }
                var minute = MarketFeed.MinuteOf(DateTime.UtcNow);
                if (minute == lastMinute)
                {
                    return;
                }
                lastMinute = minute;
                Push(sessions.Where(s => s.UserId != 0), "quotes", Quotes());
                foreach (var s in sessions.Where(x => x.KCode != null))
                {
                    var bar = feed.Bars(s.KCode, s.KMinutes, DateTime.UtcNow, 1).LastOrDefault();
                    var json = JsonSerializer.Serialize(bar, JsonOptions);
                    if (bar != null && json != s.KLast)
                    {
                        s.KLast = json;
                        Push(new[] { s }, "kline_rt", new { Code = s.KCode, Bar = bar });
                    }
                }
            }
        }
    }
}
