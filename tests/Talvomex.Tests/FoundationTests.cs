using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Log.Log4net;
using Talvomex.Model.Unit;
using Talvomex.Modules.User;
using Talvomex.ViewModels;
using Xunit;

namespace Talvomex.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void WireClassesKeepTheServerFieldNames()
        {
            const string json = "{\"count\":1,\"line_users\":[{\"account\":10001,\"nickname\":\"ann\",\"headimg\":\"h.png\",\"status\":1,\"identity\":2}]}";
            var users = HandleJson.DeserializeJson<OnlineUsers>(json);
            Assert.Equal(10001, users.line_users[0].account);
            Assert.Equal(EnumUserStatus.InLive, (EnumUserStatus)users.line_users[0].status);
            Assert.Equal(json, HandleJson.SerializeJson(users));

            // A broadcast answer carries its operation as JSON inside JSON, as OnPlayControl reads it.
            var session = HandleJson.DeserializeJson<LiveSessionManagement>(
                "{\"Code\":0,\"Msg\":\"\",\"RoomNumber\":9,\"Json\":\"{\\\"active\\\":4,\\\"operatorId\\\":7}\"}");
            var answer = HandleJson.DeserializeJson<ResponseOperateLive>(session.Json);
            Assert.Equal(OperateBroadcastType.Started, (OperateBroadcastType)answer.active);
            Assert.Equal(7, answer.operatorId);
        }

        [Fact]
        public void UnixSecondsBecomeLocalTime()
        {
            var utc = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local), Time.UnixLongToDateTime(1700000000));
            Assert.Equal(DateTimeKind.Local, Time.UnixLongToDateTime(0).Kind);
        }

        [Fact]
        public void LiveNoticeShowsItsStartTimeThroughTime()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var notice = new LiveNotice { StartTime = 1700000000 };
                var local = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2023, 11, 14, 22, 13, 20), TimeZoneInfo.Local);
                Assert.Equal(local.ToString("yyyy'/'MM'/'dd HH':'mm':'ss"), notice.StartTimeString);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InsertRangeRaisesOneReset()
        {
            var items = new ObservableCollectionEx<int>(new[] { 1 });
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            items.CollectionChanged += (s, e) => actions.Add(e.Action);
            items.InsertRange(new[] { 2, 3, 4 });
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
            Assert.Equal(new[] { 1, 2, 3, 4 }, items);
        }

        [Fact]
        public void AliasesJoinOneValue()
        {
            Assert.Equal(BroadcastState.Running, BroadcastState.LiveBroadcast);
            Assert.Equal(BroadcastState.Hear, BroadcastState.预告中);
            Assert.NotEqual(BroadcastState.None, BroadcastState.Stop);
            Assert.Equal(ViewType.HomeWindow, ViewType.Home);
            Assert.Equal(OperateBroadcastType.Stoped, OperateBroadcastType.OperateEndResponse);
            Assert.Equal(BroadcastMode.Hd, BroadcastMode.优质_普通);
            Assert.Equal(RoomStatus.Running, RoomStatus.HdBroadcasting);
        }

        [Fact]
        public void LoggerWritesBesideTheProgram()
        {
            var marker = Guid.NewGuid().ToString();
            Log4Net.GetInstance.Logger.Error(marker);
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Talvomex.log");
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(marker, reader.ReadToEnd());
            }
        }
    }
}
