/*
 * Wraps each backend call in a fresh WebClient that sends JSON with the user's token, then unpacks
 * the common reply envelope. Get, Post and Upload differ only in the request they make. Call adds
 * the headers, checks code and converts data to T.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talvomex.Infrastructure.Common;
using Talvomex.Modules.User;

namespace Talvomex.Data.DataApi
{
    /// <summary>
    /// Calls of the backend at CommCli.ApiUrl. Every answer is {"code": 0 or an error, "msg": ..., "data": ...};
    /// an error throws with the backend's message.
    /// </summary>
    internal static class HttpApi
    {
        public static T Get<T>(string path)
        {
            return Call<T>(path, (client, url) => client.DownloadString(url));
        }

        public static T Post<T>(string path, object body)
        {
            return Call<T>(path, (client, url) => client.UploadString(url, "POST", JsonConvert.SerializeObject(body)));
        }

        public static T Upload<T>(string path, byte[] bytes)
        {
            return Call<T>(path, (client, url) => Encoding.UTF8.GetString(client.UploadData(url, "POST", bytes)));
        }

        private static T Call<T>(string path, Func<WebClient, string, string> send)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var token = AuthenticationUser.GetInstance.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    // Added only while a token is set, so calls made without one go out with no
                    // Token header.
                    client.Headers["Token"] = token;
                }
                // The path is appended with no separator. WebClient throws WebException on an HTTP
                // error status before any JSON is parsed.
                var answer = JObject.Parse(send(client, CommCli.ApiUrl + path));
                if ((int)answer["code"] != 0)
                {
                    throw new Exception((string)answer["msg"]);
                }
                var data = answer["data"];
                // Missing or null data returns default(T): for example Post<bool> gives false and
                // Post<int> gives 0.
                return data == null || data.Type == JTokenType.Null ? default(T) : data.ToObject<T>();
            }
        }
    }
}
