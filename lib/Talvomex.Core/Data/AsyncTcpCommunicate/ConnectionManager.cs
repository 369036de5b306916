/*
 * Keeps one TCP connection open, writes each request as one JSON line and reads notices on a
 * background thread, handing each parsed line to DataReceived. Connect opens the socket and starts
 * the reader. Close drops the socket, which ends the reader. ReconnectToServer does both, then
 * raises Reconnected so the owner can log in again. A single lock guards the client and the
 * writer, so sends from different threads do not interleave with each other or with Close.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Log.Log4net;

namespace Talvomex.Data.AsyncTcpCommunicate
{
    /// <summary>
    /// The one TCP connection to the notice server: newline-delimited JSON {"cmd": ..., "data": ...} both ways.
    /// DataReceived is raised on the connection's reader thread.
    /// </summary>
    public class ConnectionManager
    {
        private readonly string host;
        private readonly int port;
        private readonly object locker = new object();
        private TcpClient client;
        private StreamWriter writer;

        public ConnectionManager(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Data1 is the cmd, Data2 the data.
        /// </summary>
        public event EventHandler<GenericEventArgs<string, JToken>> DataReceived;

        public event EventHandler Reconnected;

        public bool IsConnected
        {
            get { return client != null && client.Connected; }
        }

        public void Connect()
        {
            lock (locker)
            {
                var tcp = new TcpClient();
                tcp.Connect(host, port);
                var stream = tcp.GetStream();
                client = tcp;
                // No byte-order mark, so the first line has no prefix; "\n" ends each message, and
                // AutoFlush sends each line at once.
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream, Encoding.UTF8);
                // Each Connect starts its own reader over its own stream. It is a background
                // thread, so it does not keep the process alive, and it ends when this stream
                // closes.
                new Thread(() => ReadLoop(reader)) { IsBackground = true, Name = "Talvomex notices" }.Start();
            }
        }

        /// <summary>
        /// Drops the connection and opens a new one; the owner then logs in again.
        /// </summary>
        public void ReconnectToServer()
        {
            Close();
            try
            {
                Connect();
            }
            catch (SocketException e)
            {
                // Only a failed connect is caught; Reconnected is not raised then, so nothing logs
                // in again.
                Log4Net.GetInstance.Logger.Error("重新连接服务器失败：" + e.Message);
                return;
            }
            var handler = Reconnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Send(string cmd, object data)
        {
            // Serialized outside the lock, as an object with exactly the two members cmd and data.
            var line = JsonConvert.SerializeObject(new { cmd, data });
            lock (locker)
            {
                try
                {
                    if (writer == null)
                    {
                        // Thrown only to reach the catch below: sending without a connection is
                        // logged, not raised to the caller.
                        throw new IOException("没有连接到服务器。");
                    }
                    writer.WriteLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Log4Net.GetInstance.Logger.Error("发送" + cmd + "失败：" + e.Message);
                }
            }
        }

        public void Close()
        {
            lock (locker)
            {
                if (client != null)
                {
                    client.Close();
                }
                client = null;
                writer = null;
            }
        }

        private void ReadLoop(StreamReader reader)
        {
            try
            {
                string line;
                // ReadLine returns null when the server closes the connection cleanly; the loop
                // then ends without reconnecting.
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        var message = JObject.Parse(line);
                        var handler = DataReceived;
                        if (handler != null)
                        {
                            // Handlers run synchronously on this thread, so a slow handler delays
                            // every later notice; a missing cmd arrives as null.
                            handler(this, new GenericEventArgs<string, JToken>((string)message["cmd"], message["data"]));
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad notice or a failing handler must not end the connection.
                        Log4Net.GetInstance.Logger.Error("处理服务器通知出错：" + e.Message);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Closed by Close or by the server.
            }
        }
    }
}
