using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Infrastructure.Common;
using Talvomex.Modules.Authentication;
using Talvomex.Modules.User;
using Talvomex.Server;
using Xunit;

namespace Talvomex.Tests
{
    /// <summary>
    /// The server stand-in on free loopback ports, with CommCli.ApiUrl pointing at it; shared by the data-layer tests.
    /// </summary>
    public class BackendFixture : IDisposable
    {
        public const string Analyst1 = "13800000001";
        public const string Analyst2 = "13800000002";
        private readonly List<RequestData> others = new List<RequestData>();

        public BackendFixture()
        {
            for (var attempt = 0; Server == null; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var server = new BackendServer(port);
                try
                {
                    server.Start();
                    Server = server;
                }
                catch (SocketException) when (attempt < 20)
                {
                    // Port + 1 was taken: try another pair.
                    server.Dispose();
                }
            }
            CommCli.ApiUrl = "http://localhost:" + Server.Port + "/";
            GlobalInit.GetServers();
        }

        public BackendServer Server { get; private set; }

        /// <summary>
        /// Logs the program's own client in (AuthenticationUser, RequestData.GetInstance).
        /// </summary>
        public void Login(string account)
        {
            new Authentication(2).Login(account, account == Analyst1 ? "analyst1" : "analyst2");
        }

        /// <summary>
        /// A second client: a notice connection of its own, logged in as the account; the program's client is
        /// then logged in as Analyst1 again.
        /// </summary>
        public RequestData Other(string account)
        {
            Login(account);
            var other = new RequestData();
            other.Connect(AuthenticationUser.GetInstance.UserId, AuthenticationUser.GetInstance.Token);
            others.Add(other);
            Login(Analyst1);
            return other;
        }

        /// <summary>
        /// Runs trigger and returns the first event args of the event that match, within 5 seconds.
        /// </summary>
        public static T Next<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, Action trigger, Func<T, bool> match = null)
        {
            var got = new TaskCompletionSource<T>();
            EventHandler<T> handler = (s, e) =>
            {
                if (match == null || match(e))
                {
                    got.TrySetResult(e);
                }
            };
            add(handler);
            try
            {
                trigger();
                Assert.True(got.Task.Wait(5000), "no " + typeof(T).Name + " within 5 s");
                return got.Task.Result;
            }
            finally
            {
                remove(handler);
            }
        }

        public void Dispose()
        {
            others.ForEach(o => o.Close());
            RequestData.GetInstance.Close();
            Server.Dispose();
        }
    }

    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
