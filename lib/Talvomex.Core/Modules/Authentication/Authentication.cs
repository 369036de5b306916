using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.DataApi;
using Talvomex.Infrastructure.Common;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.Message;
using Talvomex.Modules.User;

namespace Talvomex.Modules.Authentication
{
    /// <summary>
    /// Logging in and out, registering and resetting a password. Failures throw with the backend's message.
    /// </summary>
    public class Authentication
    {
        private readonly int clientType;

        public Authentication(int clientType)
        {
            this.clientType = clientType;
        }

        /// <summary>
        /// On success AuthenticationUser holds the user and the notice connection is open.
        /// </summary>
        public void Login(string account, string password)
        {
            if (GlobalData.ServerList.Count == 0)
            {
                GlobalInit.GetServers();
            }
            var answer = HttpApi.Post<JObject>("login", new { Account = account, Password = password, ClientType = clientType });
            var user = AuthenticationUser.GetInstance;
            user.User = answer.ToObject<UintCell>();
            user.UserId = user.User.UserId;
            user.Token = (string)answer["Token"];
            MessageRepesitory.GetInstance.SetUnreadAmount((int)answer["Unread"]);
            RequestData.GetInstance.Connect(user.UserId, user.Token);
        }

        /// <summary>
        /// With an empty password and code it asks the backend to send a code by SMS; else it registers.
        /// </summary>
        public void Register(string account, string password, string code)
        {
            SendOrCheckCode("register", account, password, code);
        }

        /// <summary>
        /// The twin of Register for an existing account: asks for a code, then sets the new password.
        /// </summary>
        public void ResetPassword(string account, string password, string code)
        {
            SendOrCheckCode("password", account, password, code);
        }

        public void Logout()
        {
            try
            {
                HttpApi.Post<object>("logout", null);
            }
            catch (Exception e)
            {
                Log4Net.GetInstance.Logger.Error("退出登录失败：" + e.Message);
            }
            RequestData.GetInstance.Close();
            var user = AuthenticationUser.GetInstance;
            user.User = null;
            user.UserId = 0;
            user.Token = null;
            ActiveRoomInfo.GetInstance.MyRoom = null;
        }

        private static void SendOrCheckCode(string kind, string account, string password, string code)
        {
            if (string.IsNullOrEmpty(password) && string.IsNullOrEmpty(code))
            {
                HttpApi.Post<object>(kind + "/code", new { Account = account });
            }
            else
            {
                HttpApi.Post<object>(kind == "register" ? "register" : "password/reset", new { Account = account, Password = password, Code = code });
            }
        }
    }

    /// <summary>
    /// The login window's remembered account, password and check boxes, kept in a settings file in the user's
    /// application data folder. The password is kept only while "remember password" is on.
    /// </summary>
    public class ManageUserInfo
    {
        private readonly string file;

        public ManageUserInfo(string folder = null)
        {
            folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talvomex");
            file = Path.Combine(folder, "UserSetting.json");
        }

        /// <summary>
        /// ("true"/"false" remember password, "true"/"false" auto-login); nulls before the first save.
        /// </summary>
        public Tuple<string, string> GetUserSetup()
        {
            var setting = Load();
            return Tuple.Create((string)setting["RememberPassword"], (string)setting["AutoLogin"]);
        }

        /// <summary>
        /// (account, password).
        /// </summary>
        public Tuple<string, string> GetUserInfo()
        {
            var setting = Load();
            return Tuple.Create((string)setting["Account"], (string)setting["Password"]);
        }

        public void SaveUserInfo(string account, string password)
        {
            var setting = Load();
            setting["Account"] = account;
            setting["Password"] = password;
            Save(setting);
        }

        public void SaveUserSetup(bool? rememberPassword, bool? autoLogin)
        {
            var setting = Load();
            setting["RememberPassword"] = rememberPassword == true ? "true" : "false";
            setting["AutoLogin"] = autoLogin == true ? "true" : "false";
            if (rememberPassword != true)
            {
                setting["Password"] = string.Empty;
            }
            Save(setting);
        }

        private JObject Load()
        {
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        private void Save(JObject setting)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, setting.ToString());
        }
    }
}
