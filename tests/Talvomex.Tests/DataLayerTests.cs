/*
 * Runs the client data layer against a shared backend fixture: login, SMS-code registration and
 * reset, unread counts, room entry, broadcast control, K-line bars, analyst invitations, room
 * settings, micro broadcasts, stored credentials, HD trial gating and market loading. Many tests
 * log in through the fixture and then drive the client singletons, reading results from return
 * values or from raised events. Event checks go through Next, which is given an attach, a detach
 * and a trigger, and whose result is used as the arguments of the event the trigger raised. The
 * two tests that change shared settings (the API URL and an apply status) put them back in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Talvomex.Data.AsyncTcpCommunicate;
using Talvomex.Data.DataApi.BLLHandle;
using Talvomex.Data.GlobalCache;
using Talvomex.Ftp;
using Talvomex.Infrastructure.Common;
using Talvomex.Infrastructure.EventArg;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.Model.Unit;
using Talvomex.Modules.Authentication;
using Talvomex.Modules.Boardcast;
using Talvomex.Modules.Message;
using Talvomex.Modules.User;
using Xunit;
using static Talvomex.Tests.BackendFixture;

namespace Talvomex.Tests
{
    /// <summary>
    /// Every test class in the xUnit "backend" collection runs one after another and receives the
    /// same fixture instance, so server state left by one test is seen by the next.
    /// </summary>
    [Collection("backend")]
    public class DataLayerTests
    {
        private readonly BackendFixture backend;

        /// <summary>
        /// xUnit passes in the collection's shared fixture.
        /// </summary>
        public DataLayerTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void LoginChecksThePassword()
        {
            // A wrong password must throw, with the expected text in the message.
            var error = Assert.ThrowsAny<Exception>(() => new Authentication(2).Login(Analyst1, "wrong"));
            Assert.Contains("密码", error.Message);

            // After a good login the user id and nickname come from the server and the TCP
            // connection is open.
            backend.Login(Analyst1);
            Assert.Equal(1, AuthenticationUser.GetInstance.UserId);
            Assert.Equal("王老师", AuthenticationUser.GetInstance.User.NickName);
            Assert.True(RequestData.GetInstance.CurrentConnectionManager.IsConnected);
        }

        [Fact]
        public void WithTheBackendUnreachableTheLoginFailsAndNothingElseThrows()
        {
            // Binding port 0 makes the OS pick a free port; stopping the listener leaves nothing
            // behind it, so the URL points at a closed port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var closed = "http://localhost:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // The real URL is kept so the finally block can restore it for the tests that follow.
            var url = CommCli.ApiUrl;
            CommCli.ApiUrl = closed;
            try
            {
                // Called outside any assertion, so it must not throw when the server cannot be
                // reached; only the login may fail.
                GlobalInit.GetServers();
                Assert.ThrowsAny<Exception>(() => new Authentication(2).Login(Analyst1, "analyst1"));
            }
            finally
            {
                CommCli.ApiUrl = url;
            }
        }

        [Fact]
        public void RegisterAndPasswordResetTakeOnlyTheIssuedCode()
        {
            var authentication = new Authentication(2);
            // Empty password and code ask the server to issue a code, which the fixture then hands
            // back from its SMS record.
            authentication.Register("13900000009", "", "");
            var code = backend.Server.SmsCode("13900000009");
            // A code with an extra character must be refused.
            Assert.ThrowsAny<Exception>(() => authentication.Register("13900000009", "secret", "x" + code));

            authentication.Register("13900000009", "secret", code);
            authentication.Login("13900000009", "secret");
            // A new account's nickname is its phone number.
            Assert.Equal("13900000009", AuthenticationUser.GetInstance.User.NickName);
            // The number is now taken, so even requesting a code fails.
            Assert.ThrowsAny<Exception>(() => authentication.Register("13900000009", "", ""));

            // The reset follows the same pattern: request with empty values, then submit the
            // issued code.
            authentication.ResetPassword("13900000009", "", "");
            code = backend.Server.SmsCode("13900000009");
            Assert.ThrowsAny<Exception>(() => authentication.ResetPassword("13900000009", "changed", "x" + code));
            authentication.ResetPassword("13900000009", "changed", code);
            // After the reset the old password no longer works and the new one does.
            Assert.ThrowsAny<Exception>(() => authentication.Login("13900000009", "secret"));
            authentication.Login("13900000009", "changed");
            // A number that was never registered cannot start a reset.
            Assert.ThrowsAny<Exception>(() => authentication.ResetPassword("13900000008", "", ""));
        }

        [Fact]
        public void TheUnreadCountComesFromLoginPushesAndReading()
        {
            backend.Login(Analyst1);
            // The count is read before GetMessages, because reading the messages drops it to zero.
            var unread = MessageRepesitory.GetInstance.UnreadAmount;
            var messages = MessageRepesitory.GetInstance.GetMessages();
            Assert.NotEqual(0, unread);
            Assert.Equal(messages.Count(m => !m.IsRead), unread);
            Assert.Equal(0, MessageRepesitory.GetInstance.UnreadAmount);

            // An invitation also sends the invited analyst a message, pushed while they are logged in.
            backend.Other(Analyst2);
            // Analyst 2 is removed first so the invitation that follows is a fresh one and
            // produces a message.
            BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.DeleteAnalyst, "[2]", 4);
            var raised = Next<GenericEventArgs<int>>(h => MessageRepesitory.GetInstance.ChangeUnreadMessageAmountHandler += h,
                h => MessageRepesitory.GetInstance.ChangeUnreadMessageAmountHandler -= h,
                () => BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.InviteAnalyst, "[2]", 4)).Data;
            // The earlier read left nothing unread, so the pushed message brings the count to 1.
            Assert.Equal(1, raised);
        }

        [Fact]
        public void EnteringARoomCollectsItsInfoUsersAndChat()
        {
            // A second client, logged in as Analyst2, watches what the singleton client does.
            var other = backend.Other(Analyst2);
            // With a null argument, Analyst1 enters room 1001, and the event carries the room's
            // info, online users and chat history.
            var entered = Next<GenericEventArgs<RoomManager>>(h => BroadcastInfo.GetInstance.RequestEnterRoomHandler += h,
                h => BroadcastInfo.GetInstance.RequestEnterRoomHandler -= h, () => BroadcastInfo.GetInstance.RequestEnterRoom(null)).Data;
            Assert.Equal(1001, ActiveRoomInfo.GetInstance.ActiveRoom.RoomId);
            Assert.NotNull(entered.RoomInfo);
            Assert.Contains(entered.Users.line_users, u => u.account == 1);
            Assert.Equal(2, entered.ChatList.Count);
            Assert.Equal(BroadcastState.Enter, BroadcastInfo.GetInstance.CurrentBroadcastState);

            // When the second client enters, its user list shows Analyst1 as live.
            var seen = Next<UserDataListEventArgs>(h => other.UpdateUserListHandler += h, h => other.UpdateUserListHandler -= h, () => other.EnterRoom(1001));
            Assert.Contains(seen.UserListData.line_users, u => u.account == 1 && u.status == (int)EnumUserStatus.InLive);
        }

        [Fact]
        public void StartAndStopReachTheOtherClient()
        {
            var other = backend.Other(Analyst2);
            Next<GenericEventArgs<RoomManager>>(h => BroadcastInfo.GetInstance.RequestEnterRoomHandler += h,
                h => BroadcastInfo.GetInstance.RequestEnterRoomHandler -= h, () => BroadcastInfo.GetInstance.RequestEnterRoom(null));
            // Both clients are in room 1001 before the broadcast is operated, so the second one
            // can receive the play-control notices.
            Next<UserDataListEventArgs>(h => other.UpdateUserListHandler += h, h => other.UpdateUserListHandler -= h, () => other.EnterRoom(1001));

            // Start runs before Stop, so each notice answers a valid state change.
            foreach (var step in new[] { OperateBroadcastType.Start, OperateBroadcastType.Stop })
            {
                var notice = Next<PlayControlDataEventArgs>(h => other.PlayControlHandler += h, h => other.PlayControlHandler -= h,
                    () => RequestData.GetInstance.OperateBroadcast(step, BroadcastMode.PCMode)).OperateData;
                // The notice's JSON body holds the operator and the resulting state: Started for
                // Start, Stoped for Stop.
                var answer = HandleJson.DeserializeJson<ResponseOperateLive>(notice.Json);
                Assert.Equal(0, notice.Code);
                Assert.Equal(1001, notice.RoomNumber);
                Assert.Equal(1, answer.operatorId);
                Assert.Equal(step == OperateBroadcastType.Start ? OperateBroadcastType.Started : OperateBroadcastType.Stoped, (OperateBroadcastType)answer.active);
            }
        }

        [Fact]
        public void KLineBarsAgreeWithTheirMinuteBars()
        {
            backend.Login(Analyst1);
            // One end time is shared, so both requests end at the same moment and their bars line
            // up.
            var end = DateTime.Now;
            Func<KLinePeriod, int, List<KLineData>> request = (period, count) => Next<KLineDataEventArgs>(
                h => RequestData.GetInstance.KLineDataReaded += h, h => RequestData.GetInstance.KLineDataReaded -= h,
                () => RequestData.GetInstance.RequestKLine(period, "600036", end, count)).Data;
            // Each of these three bars is checked against the minute bars of the hour starting at
            // its time; covered.First() would throw if the minute request did not reach back that
            // far.
            var hours = request((KLinePeriod)5, 3);
            var minutes = request(KLinePeriod.MinTime, 200);

            Assert.Equal(3, hours.Count);
            foreach (var hour in hours)
            {
                // The window is half-open: a bar at 10:00 takes minute bars from 10:00 up to but
                // not including 11:00.
                var covered = minutes.Where(m => m.Time >= hour.Time && m.Time < hour.Time.AddHours(1)).ToList();
                // Open is the first minute's open, close the last minute's close, high and low the
                // extremes, and volume the sum.
                Assert.Equal(covered.First().Open, hour.Open);
                Assert.Equal(covered.Last().Close, hour.Close);
                Assert.Equal(covered.Max(m => m.High), hour.High);
                Assert.Equal(covered.Min(m => m.Low), hour.Low);
                Assert.Equal(covered.Sum(m => m.Volume), hour.Volume);
            }
        }

        [Fact]
        public void AnInvitedAnalystIsInvitedAcceptsAndIsRemoved()
        {
            var invited = backend.Other(Analyst2);
            // Removing Analyst 2 first makes the invitation new, so the invited client's event
            // fires.
            BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.DeleteAnalyst, "[2]", 4);
            var invitation = Next<GenericEventArgs<InviteMeRoomInfo>>(h => invited.InviteAnalystInRoomHandler += h,
                h => invited.InviteAnalystInRoomHandler -= h, () => BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.InviteAnalyst, "[2]", 4)).Data;
            Assert.Equal(1001, invitation.RoomId);
            Assert.Equal(1, invitation.InviterId);
            // The room owner's analyst list must now include analyst 2.
            var query = new RequestQuerySpecialAnalyst { OwnerId = 1, PageIndex = 1, PageSize = 30 };
            Assert.Contains(BroadcastRoomApiWrapper.GetAllAnalystsInRoom(query), a => a.AnalystId == 2);

            // The singleton client switches to Analyst2 so the acceptance is made by the invitee.
            backend.Login(Analyst2);
            Assert.Equal(1001, BroadcastRoomApi.AcceptInvitation(1001).RoomId);
            Assert.Contains(BroadcastRoomApi.GetInvitedRooms(), r => r.RoomId == 1001);
            // Switching back to Analyst1 lets the owner issue the removal, which the second client
            // sees as a kick for room 1001.
            backend.Login(Analyst1);
            var removed = Next<GenericEventArgs<InviteLecturerInfo>>(h => invited.KickAnalystInRoomHandler += h,
                h => invited.KickAnalystInRoomHandler -= h, () => BroadcastRoomApiWrapper.ManageAnalystInRoom(ManageAnalystType.DeleteAnalyst, "[2]", 4)).Data;
            Assert.Equal(1001, removed.RoomId);
            backend.Login(Analyst2);
            // After the removal the room leaves the invitee's list and can no longer be accepted.
            Assert.DoesNotContain(BroadcastRoomApi.GetInvitedRooms(), r => r.RoomId == 1001);
            Assert.ThrowsAny<Exception>(() => BroadcastRoomApi.AcceptInvitation(1001));
        }

        [Fact]
        public void RoomSettingsReachMyRoomAndTheActiveRoom()
        {
            backend.Login(Analyst1);
            // Entering the room fills ActiveRoom; the reference is kept so the asserts below show
            // that this same object is updated in place.
            Next<GenericEventArgs<RoomManager>>(h => BroadcastInfo.GetInstance.RequestEnterRoomHandler += h,
                h => BroadcastInfo.GetInstance.RequestEnterRoomHandler -= h, () => BroadcastInfo.GetInstance.RequestEnterRoom(null));
            var room = ActiveRoomInfo.GetInstance.ActiveRoom;
            BroadcastRoomApi.SetRoom(new AnalystRoomSettingInfo { AnalystId = 1, LiveId = room.LiveId, Title = "复盘直播间", Notice = "今晚八点复盘。" });
            // SetRoom updates both MyRoom and the active room object held before the call.
            Assert.Equal("复盘直播间", ActiveRoomInfo.GetInstance.MyRoom.Title);
            Assert.Equal("今晚八点复盘。", ActiveRoomInfo.GetInstance.MyRoom.noticeCon);
            Assert.Equal("复盘直播间", room.Title);
            Assert.Equal("今晚八点复盘。", room.NoticeContent);
            // Only the owner sets a room.
            Assert.ThrowsAny<Exception>(() => BroadcastRoomApi.SetRoom(new AnalystRoomSettingInfo { AnalystId = 1, LiveId = 502, Title = "x" }));
        }

        [Fact]
        public async Task MicroBroadcastsAreAddedListedAndDeleted()
        {
            backend.Login(Analyst1);
            // A uniquely named temp folder keeps parallel or repeated runs apart.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Two JPEG frames one after another; the second has a stuffed 0xFF in its entropy-coded data.
            var frames = new[]
            {
                new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x03, 0x00, 0xFF, 0xDA, 0x00, 0x02, 0x01, 0x02, 0xFF, 0xD9 },
                new byte[] { 0xFF, 0xD8, 0xFF, 0xDA, 0x00, 0x02, 0x03, 0xFF, 0x00, 0xFF, 0xD0, 0x04, 0xFF, 0xD9 }
            };
            // The two frames are written as one file; the server must split it back at the frame
            // boundaries.
            File.WriteAllBytes(Path.Combine(folder, "clip.mjpeg"), frames[0].Concat(frames[1]).ToArray());
            File.WriteAllBytes(Path.Combine(folder, "clip.jpg"), new byte[] { 4, 5 });

            // AddMicroBroadcast returns the list, and the new entry is picked by its title.
            var added = MacroBroadcastApi.AddMicroBroadcast(1, "早盘", Path.Combine(folder, "clip.mjpeg"), Path.Combine(folder, "clip.jpg")).First(m => m.Title == "早盘");
            Assert.Contains(MacroBroadcastApi.GetMicroBroadcasts(1), m => m.Id == added.Id);
            using (var client = new HttpClient())
            {
                // MicrowaveWindow's address answers with a page that shows the frames cut from the recording.
                var page = await client.GetStringAsync(CommCli.SysMicroVideo + added.VideoPath.Replace("/", "%2F") + "/");
                var frame = CommCli.ApiUrl.TrimEnd('/') + "/video/" + Uri.EscapeDataString(added.VideoPath) + "?frame=";
                Assert.Contains("/video/" + Uri.EscapeDataString(added.VideoPath) + "?frame=", page);
                Assert.Equal(frames[0], await client.GetByteArrayAsync(frame + "0"));
                Assert.Equal(frames[1], await client.GetByteArrayAsync(frame + "1"));
                // Only two frames exist, so index 2 must give 404.
                Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync(frame + "2")).StatusCode);
                Assert.Equal(new byte[] { 4, 5 }, await client.GetByteArrayAsync(CommCli.SysMicroVideo + added.ImgPath));
            }

            var del = new DelMicroBroadcast { Id = added.Id };
            // Deleting returns 0 on success, and a second delete of the same id returns a non-zero
            // code.
            Assert.Equal(0, MacroBroadcastApi.DelMicroBroadcastOne(del));
            Assert.DoesNotContain(MacroBroadcastApi.GetMicroBroadcasts(1), m => m.Id == added.Id);
            Assert.NotEqual(0, MacroBroadcastApi.DelMicroBroadcastOne(del));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ThePasswordIsKeptOnlyWhileRemembered()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A fresh folder means no earlier settings are read.
            var settings = new ManageUserInfo(folder);
            settings.SaveUserInfo(Analyst1, "analyst1");
            settings.SaveUserSetup(true, false);
            // A second instance reading the same folder shows the values were written to disk.
            var reread = new ManageUserInfo(folder);
            // The setup flags come back as the strings "true" and "false".
            Assert.Equal(Tuple.Create("true", "false"), reread.GetUserSetup());
            Assert.Equal(Tuple.Create(Analyst1, "analyst1"), reread.GetUserInfo());

            // Turning off the first flag clears the stored password, and the instance made earlier
            // sees this without being re-created.
            settings.SaveUserSetup(false, false);
            Assert.Equal(Tuple.Create(Analyst1, ""), reread.GetUserInfo());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AnHdStartNeedsATrialThatAnApplicationDoesNotGrant()
        {
            backend.Login(Analyst1);
            // The owner's room starts with ApplyStatus 0, and applying returns a non-empty string
            // yet leaves the status at 0.
            Assert.Equal(0, BroadcastRoomApi.GetMyRoom().ApplyStatus);
            Assert.False(string.IsNullOrEmpty(BroadcastRoomApi.ApplyForTrial(1001)));
            Assert.Equal(0, BroadcastRoomApi.GetMyRoom().ApplyStatus);
            // Only the owner may apply.
            Assert.ThrowsAny<Exception>(() => BroadcastRoomApi.ApplyForTrial(1002));

            Next<GenericEventArgs<RoomManager>>(h => BroadcastInfo.GetInstance.RequestEnterRoomHandler += h,
                h => BroadcastInfo.GetInstance.RequestEnterRoomHandler -= h, () => BroadcastInfo.GetInstance.RequestEnterRoom(null));
            // The result comes from this client's own play-control event, so no second client is
            // needed.
            Func<OperateBroadcastType, LiveSessionManagement> operate = type => Next<PlayControlDataEventArgs>(h => RequestData.GetInstance.PlayControlHandler += h,
                h => RequestData.GetInstance.PlayControlHandler -= h, () => RequestData.GetInstance.OperateBroadcast(type, BroadcastMode.Hd)).OperateData;
            // An HD start is refused with code 1 while the apply status is 0.
            Assert.Equal(1, operate(OperateBroadcastType.Start).Code);
            // The fixture grants the trial directly; the finally block sets it back to 0, which
            // the start of this test expects.
            backend.Server.SetApplyStatus(1001, 1);
            try
            {
                Assert.Equal(0, operate(OperateBroadcastType.Start).Code);
                Assert.Equal(0, operate(OperateBroadcastType.Stop).Code);
            }
            finally
            {
                backend.Server.SetApplyStatus(1001, 0);
            }
        }

        [Fact]
        public void MarketsAndKindsAreLoaded()
        {
            // The handler is attached only around GetAllMarkets, so the flag shows that this call
            // raised the event.
            var changed = false;
            EventHandler handler = (s, e) => changed = true;
            MarketData.GetInstance.MarketDataChangedHandler += handler;
            OtherRequestManager.GetAllMarkets();
            MarketData.GetInstance.MarketDataChangedHandler -= handler;
            Assert.True(changed);
            OtherRequestManager.GetKLineKind();
            Assert.Equal(2, MarketData.GetInstance.MasterMarketInfos.Count);
            Assert.Equal("000001", MarketData.GetInstance.FirstMarketInfo.MarketCode);
            Assert.Equal(6, MarketData.GetInstance.StockItemList.Count);
            // Every stock's last price lies between its own min and max.
            Assert.All(MarketData.GetInstance.StockItemList, s => Assert.InRange(s.TheLastPrice, s.MinPrice, s.MaxPrice));
            Assert.Equal("000001", StockKindInfo.GetDefaultKindCode());
        }
    }
}
