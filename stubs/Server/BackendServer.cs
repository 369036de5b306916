// Stands in for the company's backend (not available here): HTTP answers computed from the in-memory state,
// started from seed.json. TCP notices are in Notices.cs.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talvomex.Server
{
    public partial class BackendServer : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

        // One lock over all state.
        private readonly object gate = new object();
        private readonly Seed seed;
        private readonly MarketFeed feed;
        private readonly HttpHost http;
        private readonly Dictionary<string, int> tokens = new Dictionary<string, int>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly List<Micro> micros = new List<Micro>();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly List<string> trialApplications = new List<string>();

        public BackendServer(int port, string seedFile = null)
        {
            Port = port;
            seedFile = seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), JsonOptions);
            feed = new MarketFeed(seed.Markets.SelectMany(m => m.Stocks));
            http = new HttpHost(port, Handle);
        }

        /// <summary>
        /// HTTP port; TCP notices listen on Port + 1.
        /// </summary>
        public int Port { get; private set; }

        public void Start()
        {
            http.Start();
            StartNotices();
        }

        public void Dispose()
        {
            http.Stop();
            StopNotices();
        }

        /// <summary>
        /// The last SMS code sent to an account (the SMS gateway is outside; the code is also written to the console).
        /// </summary>
        public string SmsCode(string account)
        {
            lock (gate)
            {
                return codes.Where(c => c.Key.EndsWith(":" + account)).Select(c => c.Value).LastOrDefault();
            }
        }

        /// <summary>
        /// Sets a room's HD trial status: the company's decision, so only a test calls this; no request or seed does.
        /// </summary>
        public void SetApplyStatus(int roomId, int status)
        {
            lock (gate)
            {
                seed.Rooms.First(x => x.RoomId == roomId).ApplyStatus = status;
            }
        }

        private class Refusal : Exception
        {
            public Refusal(string message) : base(message)
            {
            }
        }

        private HttpReply Handle(HttpRequest r)
        {
            if (r.Path.StartsWith("video/"))
            {
                lock (gate)
                {
                    var key = r.Path.Substring(6);
                    if (!files.TryGetValue(key, out var bytes))
                    {
                        return new HttpReply { Status = 404 };
                    }
                    if (key.EndsWith(".jpg"))
                    {
                        return new HttpReply { ContentType = "image/jpeg", Body = bytes };
                    }
                    // A recording: its page, or one of its frames.
                    var frames = MicroPlayer.Frames(bytes);
                    if (!r.Query.TryGetValue("frame", out var n))
                    {
                        return new HttpReply { ContentType = "text/html; charset=utf-8", Body = MicroPlayer.Page(key, frames.Count) };
                    }
                    if (!int.TryParse(n, out var i) || i < 0 || i >= frames.Count)
                    {
                        return new HttpReply { Status = 404 };
                    }
                    return new HttpReply { ContentType = "image/jpeg", Body = bytes.AsSpan(frames[i].Start, frames[i].Length).ToArray() };
                }
            }
            var node = r.Body.Length > 0 && r.Path != "micro/upload"
                ? JsonNode.Parse(r.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject
                : null;
            var body = node ?? new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
            object data;
            try
            {
                lock (gate)
                {
                    data = Route(r, body);
                }
            }
            catch (Refusal e)
            {
                return Reply(1, e.Message, null);
            }
            return Reply(0, "", data);
        }

        private static HttpReply Reply(int code, string msg, object data)
        {
            return new HttpReply { Body = JsonSerializer.SerializeToUtf8Bytes(new { code, msg, data }, JsonOptions) };
        }

        private static int Int(JsonObject b, string name)
        {
            var v = b[name];
            return v == null ? 0 : v.GetValueKind() == JsonValueKind.String ? int.Parse(v.GetValue<string>()) : v.GetValue<int>();
        }

        private static string Str(JsonObject b, string name)
        {
            var v = b[name];
            return v == null || v.GetValueKind() == JsonValueKind.Null ? "" : v.ToString();
        }

        private User Caller(HttpRequest r)
        {
            if (r.Headers.TryGetValue("Token", out var token) && tokens.TryGetValue(token, out var id))
            {
                return seed.Users.First(u => u.Id == id);
            }
            throw new Refusal("请先登录。");
        }

        private User UserOf(int id)
        {
            var user = seed.Users.FirstOrDefault(u => u.Id == id);
            if (user == null)
            {
                throw new Refusal("用户不存在。");
            }
            return user;
        }

        private Room RoomOf(int roomId)
        {
            var room = seed.Rooms.FirstOrDefault(x => x.RoomId == roomId);
            if (room == null)
            {
                throw new Refusal("直播间不存在。");
            }
            return room;
        }

        private Room OwnRoom(int userId)
        {
            var room = seed.Rooms.FirstOrDefault(x => x.OwnerId == userId);
            if (room == null)
            {
                throw new Refusal("您还没有自己的直播间。");
            }
            return room;
        }

        private object Route(HttpRequest r, JsonObject b)
        {
            switch (r.Path)
            {
                case "servers":
                    return new
                    {
                        NoticeServer = r.Host + ":" + (Port + 1),
                        // The media servers are outside hosts; the client's media stand-ins only keep the address.
                        AudioServer = r.Host + ":" + (Port + 2),
                        ObsServer = r.Host + ":" + (Port + 3)
                    };
                case "login":
                    {
                        var user = seed.Users.FirstOrDefault(u => u.Account == Str(b, "Account"));
                        if (user == null)
                        {
                            throw new Refusal("用户不存在。");
                        }
                        if (user.Password != Str(b, "Password"))
                        {
                            throw new Refusal("密码错误。");
                        }
                        var token = Guid.NewGuid().ToString("N");
                        tokens[token] = user.Id;
                        return new { UserId = user.Id, user.NickName, user.HeadImg, Token = token, Unread = seed.Messages.Count(m => m.ToUserId == user.Id && !m.IsRead) };
                    }
                case "logout":
                    tokens.Remove(r.Headers.GetValueOrDefault("Token") ?? "");
                    return null;
                case "register/code":
                case "password/code":
                    {
                        var account = Str(b, "Account");
                        var exists = seed.Users.Any(u => u.Account == account);
                        if (exists != (r.Path == "password/code"))
                        {
                            throw new Refusal(exists ? "该手机号已经注册。" : "用户不存在。");
                        }
                        var code = Random.Shared.Next(100000, 1000000).ToString();
                        codes[r.Path + ":" + account] = code;
                        Console.WriteLine("SMS to {0}: code {1}", account, code);
                        return null;
                    }
                case "register":
                case "password/reset":
                    {
                        var account = Str(b, "Account");
                        var key = (r.Path == "register" ? "register/code:" : "password/code:") + account;
                        if (!codes.TryGetValue(key, out var code) || code != Str(b, "Code"))
                        {
                            throw new Refusal("验证码错误。");
                        }
                        if (Str(b, "Password").Length == 0)
                        {
                            throw new Refusal("密码不能为空。");
                        }
                        codes.Remove(key);
                        var user = seed.Users.FirstOrDefault(u => u.Account == account);
                        if (user == null)
                        {
                            user = new User { Id = seed.Users.Max(u => u.Id) + 1, Account = account, NickName = account };
                            seed.Users.Add(user);
                        }
                        user.Password = Str(b, "Password");
                        return null;
                    }
                case "markets":
                    return new
                    {
                        Markets = seed.Markets.Select(m => new { m.MarketId, m.MarketCode, m.MarketName }),
                        Stocks = Quotes()
                    };
                case "kline/kinds":
                    return seed.Markets.Select(m => m.MarketCode);
                case "version":
                    return seed.Version;
                case "user/profile":
                    {
                        var user = UserOf(Int(b, "UId"));
                        return new { UserId = user.Id, user.NickName, user.HeadImg };
                    }
                case "user/profile/set":
                    {
                        var user = Caller(r);
                        if (user.Id != Int(b, "UserId"))
                        {
                            throw new Refusal("只能修改自己的资料。");
                        }
                        user.NickName = Str(b, "NickName");
                        user.HeadImg = Str(b, "HeadImg");
                        return true;
                    }
                case "user/relation":
                    return UserOf(Int(b, "OwnerId")).Follows.Contains(Int(b, "AttentionId")) ? 1 : 0;
                case "user/rank":
                    {
                        var fans = seed.Users.Where(u => u.IsAnalyst).ToDictionary(u => u.Id, u => seed.Users.Count(f => f.Follows.Contains(u.Id)));
                        var mine = fans.GetValueOrDefault(Int(b, "UId"));
                        return new { FansCount = mine, Rank = 1 + fans.Values.Count(f => f > mine) };
                    }
                case "rooms/my":
                    return MyRoom(OwnRoom(Caller(r).Id));
                case "rooms/invited":
                    {
                        var id = Caller(r).Id;
                        return seed.Rooms.Where(x => x.Lecturers.ContainsKey(id)).Select(LiveRoom).ToList();
                    }
                case "invites":
                    {
                        var id = Caller(r).Id;
                        return seed.Rooms.Where(x => x.Pending.Contains(id)).Select(x => Invitation(x, id)).ToList();
                    }
                case "invites/accept":
                case "invites/refuse":
                    {
                        var id = Caller(r).Id;
                        var room = RoomOf(Int(b, "RoomId"));
                        if (!room.Pending.Remove(id))
                        {
                            throw new Refusal("没有这个邀请。");
                        }
                        if (r.Path == "invites/refuse")
                        {
                            return null;
                        }
                        room.Lecturers[id] = 4;
                        return LiveRoom(room);
                    }
                case "rooms/set":
                    {
                        var room = seed.Rooms.FirstOrDefault(x => x.LiveId == Int(b, "LiveId"));
                        if (room == null || room.OwnerId != Caller(r).Id)
                        {
                            throw new Refusal("只能设置自己的直播间。");
                        }
                        room.Title = Str(b, "Title");
                        room.OrgRoomIco = Str(b, "OrginalRoomIco");
                        room.RoomIco = Str(b, "ThumbnailRoomIco");
                        room.HasPassword = b["HasPassword"]?.GetValue<bool>() ?? false;
                        room.Password = Str(b, "Password");
                        room.Notice = Str(b, "Notice");
                        return MyRoom(room);
                    }
                case "rooms/trial":
                    {
                        var room = RoomOf(Int(b, "RoomId"));
                        var user = Caller(r);
                        if (room.OwnerId != user.Id)
                        {
                            throw new Refusal("只有房主可以申请试用。");
                        }
                        // Recorded and answered; granting is the company's decision, never made here.
                        trialApplications.Add(room.RoomId + ":" + user.Id + ":" + DateTime.Now.ToString("s"));
                        Console.WriteLine("HD trial application: room {0} by user {1}", room.RoomId, user.Id);
                        return "申请已提交，请等待审核。";
                    }
                case "analysts/all":
                case "analysts/search":
                    {
                        var key = r.Path == "analysts/search" ? Str(b, "KeyQuery") : "";
                        var size = Math.Max(1, Int(b, "PageSize"));
                        return seed.Users
                            .Where(u => u.IsAnalyst && u.Id != Int(b, "OwnerId") && (u.NickName.Contains(key) || u.Account.Contains(key)))
                            .Skip((Math.Max(1, Int(b, "PageIndex")) - 1) * size).Take(size)
                            .Select(u => new { AnalystId = u.Id, u.NickName }).ToList();
                    }
                case "analysts/room":
                    {
                        var room = OwnRoom(Int(b, "OwnerId"));
                        return room.Lecturers.Keys.Concat(room.Pending).Select(id => new { AnalystId = id, UserOf(id).NickName }).ToList();
                    }
                case "analysts/manage":
                    return ManageAnalysts(OwnRoom(Caller(r).Id), Int(b, "Type"), JsonSerializer.Deserialize<int[]>(Str(b, "AnalystIds")), Int(b, "Identity"));
                case "micro/list":
                    return Micros(Int(b, "AnalystId"));
                case "micro/upload":
                    {
                        var path = Caller(r).Id + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(r.Query.GetValueOrDefault("name") ?? "");
                        files[path] = r.Body;
                        return path;
                    }
                case "micro/add":
                    {
                        var user = Caller(r);
                        if (!files.ContainsKey(Str(b, "VideoPath")) || !files.ContainsKey(Str(b, "ImgPath")))
                        {
                            throw new Refusal("视频或缩略图还没有上传。");
                        }
                        micros.Add(new Micro
                        {
                            Id = micros.Count == 0 ? 1 : micros.Max(m => m.Id) + 1, AnalystId = user.Id, Title = Str(b, "Title"),
                            VideoPath = Str(b, "VideoPath"), ImgPath = Str(b, "ImgPath"), AddTime = DateTime.Now
                        });
                        return Micros(user.Id);
                    }
                case "micro/del":
                    {
                        var user = Caller(r);
                        var micro = micros.FirstOrDefault(m => m.Id == Int(b, "Id") && m.AnalystId == user.Id);
                        if (micro == null)
                        {
                            throw new Refusal("没有这个微播。");
                        }
                        micros.Remove(micro);
                        files.Remove(micro.VideoPath);
                        files.Remove(micro.ImgPath);
                        return 0;
                    }
                case "messages":
                    {
                        var id = Caller(r).Id;
                        var list = seed.Messages.Where(m => m.ToUserId == id).OrderByDescending(m => m.AddTime).ToList();
                        var answer = JsonSerializer.SerializeToNode(list, JsonOptions);
                        list.ForEach(m => m.IsRead = true);
                        return answer;
                    }
                case "room/praise":
                    {
                        // The audience's web page praises a room.
                        var room = RoomOf(Int(b, "RoomId"));
                        room.Praises++;
                        Push(room.Members, "praise", new { RoomId = room.RoomId, Count = room.Praises });
                        return room.Praises;
                    }
                case "room/kick":
                    {
                        // The room's web console kicks a listener.
                        var room = RoomOf(Int(b, "RoomId"));
                        var userId = Int(b, "UserId");
                        Push(room.Members, "kick_player", new { RoomId = room.RoomId, KickedPlayId = (long)userId });
                        room.Members.Where(s => s.UserId == userId).ToList().ForEach(Leave);
                        return null;
                    }
            }
            throw new Refusal("未知的请求：" + r.Path);
        }

        private object ManageAnalysts(Room room, int type, int[] ids, int identity)
        {
            var owner = UserOf(room.OwnerId);
            foreach (var id in ids)
            {
                var analyst = UserOf(id);
                if (!analyst.IsAnalyst || id == room.OwnerId)
                {
                    throw new Refusal(analyst.NickName + "不能被邀请。");
                }
                if (type == 1)
                {
                    if (room.Lecturers.ContainsKey(id) || !room.Pending.Add(id))
                    {
                        continue;
                    }
                    var invitation = Invitation(room, id);
                    PushToUser(id, "invite", invitation);
                    AddMessage(id, owner, owner.NickName + "邀请您到直播间“" + room.Title + "”做讲师。");
                }
                else
                {
                    room.Pending.Remove(id);
                    if (room.Lecturers.Remove(id))
                    {
                        PushToUser(id, "kick_analyst", new { RoomId = room.RoomId });
                    }
                }
            }
            return true;
        }

        private void AddMessage(int toUserId, User from, string content)
        {
            var message = new Message
            {
                Id = seed.Messages.Count == 0 ? 1 : seed.Messages.Max(m => m.Id) + 1, ToUserId = toUserId,
                FromUserId = from.Id, FromNickName = from.NickName, Content = content
            };
            seed.Messages.Add(message);
            PushToUser(toUserId, "message", message);
        }

        private List<Micro> Micros(int analystId)
        {
            return micros.Where(m => m.AnalystId == analystId).OrderByDescending(m => m.Id).ToList();
        }

        private object LiveRoom(Room x)
        {
            return new
            {
                x.RoomId, x.LiveId, x.Title, HeadImage = x.RoomIco, NoticeContent = x.Notice, InviterId = x.OwnerId,
                x.ApplyStatus, mode = x.Mode
            };
        }

        // The owner's view: LiveRoomInfo and ResponseBroadcastRoomInfo fields in one object.
        private object MyRoom(Room x)
        {
            return new
            {
                x.RoomId, x.LiveId, x.Title, HeadImage = x.RoomIco, NoticeContent = x.Notice, InviterId = x.OwnerId,
                x.ApplyStatus, mode = x.Mode, x.RoomIco, x.OrgRoomIco, isOpenPassword = x.HasPassword,
                assistantToken = x.Password, noticeCon = x.Notice
            };
        }

        private object Invitation(Room x, int invitedId)
        {
            var owner = UserOf(x.OwnerId);
            return new
            {
                x.RoomId, x.LiveId, x.Title, HeadImage = x.RoomIco, NoticeContent = x.Notice, owner.NickName,
                InviterId = x.OwnerId, InvitedId = invitedId
            };
        }

        // Quotes of every stock at the current minute: last, today's open/high/low, previous close.
        private List<object> Quotes()
        {
            var now = MarketFeed.MinuteOf(DateTime.UtcNow);
            var dayStart = now / MarketFeed.DayMinutes * MarketFeed.DayMinutes;
            var quotes = new List<object>();
            foreach (var market in seed.Markets)
            {
                foreach (var stock in market.Stocks)
                {
                    var today = feed.Minutes(stock.Code, dayStart, now).ToList();
                    quotes.Add(new
                    {
                        stock.Code, stock.Name, MarketType = market.MarketId, TheLastPrice = Math.Round(today.Last().Close, 2),
                        OpeningPrice = Math.Round(today[0].Open, 2), ClosedPrice = Math.Round(feed.DayClose(stock.Code, dayStart / MarketFeed.DayMinutes - 1), 2),
                        MaxPrice = Math.Round(today.Max(x => x.High), 2), MinPrice = Math.Round(today.Min(x => x.Low), 2), ChangeTime = DateTime.Now
                    });
                }
            }
            return quotes;
        }
    }
}
