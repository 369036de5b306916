// Stands in for the company's backend (not available here): the state the backend keeps, loaded from seed.json.
namespace Talvomex.Server
{
    public class Seed
    {
        public string Version = "1.0.0.0";
        public List<User> Users = new List<User>();
        public List<Room> Rooms = new List<Room>();
        public List<Message> Messages = new List<Message>();
        public List<Market> Markets = new List<Market>();
    }

    public class User
    {
        public int Id;
        public string Account;
        public string Password;
        public string NickName;
        public string HeadImg = "";
        public bool IsAnalyst;
        public List<int> Follows = new List<int>();
    }

    public class Room
    {
        public int RoomId;
        public int LiveId;
        public int OwnerId;
        public string Title;
        public string RoomIco = "";
        public string OrgRoomIco = "";
        public string Notice = "";
        public bool HasPassword;
        public string Password = "";
        // HD trial: 0 may apply; not read from seed.json, only a test's call on the server changes it.
        [System.Text.Json.Serialization.JsonIgnore]
        public int ApplyStatus;
        public int Frequency = 3000;
        public List<ChatLine> Chat = new List<ChatLine>();

        // Live state.
        public int Mode;
        public int Status;
        public int CurrLecturer;
        public int Praises;
        public DateTime? LiveSince;
        public TimeSpan Aired;
        // Lecturer id -> identity, and analysts invited but not yet answering.
        public Dictionary<int, int> Lecturers = new Dictionary<int, int>();
        public HashSet<int> Pending = new HashSet<int>();
        public List<Session> Members = new List<Session>();
    }

    public class ChatLine
    {
        public int UserId;
        public string NickName;
        public string Content;
        public DateTime Time = DateTime.Now;
    }

    public class Message
    {
        public int Id;
        public int ToUserId;
        public int FromUserId;
        public string FromNickName;
        public string Content;
        public DateTime AddTime = DateTime.Now;
        public bool IsRead;
    }

    public class Market
    {
        public int MarketId;
        public string MarketCode;
        public string MarketName;
        public List<Stock> Stocks = new List<Stock>();
    }

    public class Stock
    {
        public string Code;
        public string Name;
        // Where the random walk starts.
        public double Price;
    }

    public class Micro
    {
        public int Id;
        public int AnalystId;
        public string Title;
        public string ImgPath;
        public string VideoPath;
        public DateTime AddTime;
    }

    public class Bar
    {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public long Volume;
    }
}
