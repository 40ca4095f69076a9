using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using App.Pipeline;
using IPS7Lnk.Advanced;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelneRex.Code.ServiceHostInterface;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class DatapointProtocolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh data directory and the
        /// admin password "secret".
        /// </summary>
        public DatapointProtocolTests()
        {
            TestData.NewDataDirectory();
            HostInterface.ResetAdminPassword("secret");
        }

        public void Dispose()
        {
            // Clients opened by a test are closed after it, so none carries into the next test.
            Client.CloseAll();
        }

        [Fact]
        public async Task LoginWithTheRightPasswordGrantsTheUsersRights()
        {
            JObject reply = await new Client().LogIn("admin", "secret");

            Assert.Equal("Common", (string)reply["ReplyClass"]);
            Assert.Equal("Login", (string)reply["ReplySubclass"]);
            Assert.True((bool)reply["Success"]);
            Assert.Equal("Administrator", (string)reply["Fullname"]);
            Assert.Equal("admin", (string)reply["Loginname"]);
            // The admin holds all five permissions.
            Assert.Equal(new[] { true, true, true, true, true }, ((JObject)reply["Permissions"]).PropertyValues().Values<bool>());
            Assert.Equal(10, ((JArray)reply["ExtraMenuEntries"]).Count);
        }

        [Theory]
        [InlineData("admin", "wrong")]
        [InlineData("nobody", "secret")]
        public async Task LoginWithAWrongPasswordOrUnknownUserFails(string loginname, string password)
        {
            JObject reply = await new Client().LogIn(loginname, password);

            Assert.False((bool)reply["Success"]);
            Assert.Null(reply["Fullname"]);
            Assert.Equal(JTokenType.Null, reply["ExtraMenuEntries"].Type);
        }

        [Fact]
        public async Task AUserLoggedInElsewhereIsTakenOverOnlyWithForceLogoff()
        {
            var first = new Client();
            await first.LogIn("admin", "secret");

            // A second login for a user already logged in fails. With the force flag it succeeds,
            // and the first session loses its user.
            Assert.False((bool)(await new Client().LogIn("admin", "secret"))["Success"]);
            Assert.True((bool)(await new Client().LogIn("admin", "secret", true))["Success"]);
            Assert.Null(first.Session.User.UserID);
        }

        [Fact]
        public async Task EditMsgReloadsTheUserOnlyWhileLoggedIn()
        {
            var client = new Client();
            await client.LogIn("admin", "secret");
            TestData.Execute("UPDATE tSPUsers SET FullName = 'Edited' WHERE Loginname = 'admin'");

            // EditMsg has no reply. A logged-in user is reloaded from the database.
            Assert.Null(await client.Send("EditMsg"));
            Assert.Equal("Edited", client.Session.User.FullName);

            Assert.Null(await client.Send("Logout"));
            TestData.Execute("UPDATE tSPUsers SET FullName = 'Again' WHERE Loginname = 'admin'");
            // After Logout, the edited row is not loaded and the user stays cleared.
            Assert.Null(await client.Send("EditMsg"));
            Assert.Null(client.Session.User.UserID);
            Assert.Null(client.Session.User.FullName);
        }

        [Fact]
        public async Task ViewDatapointsAreRefusedByTheLicenceAndCancelAndUpdateWithoutViewAnswerNothing()
        {
            var client = new Client();
            await client.LogIn("admin", "secret");

            JObject refusal = await client.Send("ViewDatapoints-Subscribe", new JProperty("WatchID", 1), new JProperty("SnapshotID", ""));
            Assert.False((bool)refusal["Success"]);
            // The text is compared exactly, wording included.
            Assert.Equal("This method is can only called if the LIVE_ANY_DP_UPDATE feature is available.", (string)refusal["ErrorDescription"]);

            Assert.Null(await client.Send("ViewDatapoints-Cancel"));
            Assert.Null(await client.Send("ViewDatapoints-Update", new JProperty("Updates", new JObject(new JProperty("SynopticID", "1")))));
        }

        // The row and first value of a one-row push.
        private static string Pushed(JObject push)
        {
            // Single throws unless the push holds exactly one row. Row 11 with the value 500 gives
            // "11 500".
            JToken row = push["Synoptic"].Single();
            return row["DispCommandCommandType"] + " " + row["SynopticRow"][0]["Value"][0];
        }

        [Fact]
        public async Task BehindTheLicenceAViewShowsItsRowsWithOptionsPushesPlcChangesAndWritesUpdates()
        {
            // A unique host name keeps this test's PLC data area apart from any other test's.
            string plc = "plc-" + Guid.NewGuid().ToString("N");
            // Processor 8401 has two datapoints. Speed has type 10 with limits 0 to 100, and Mode
            // has type 20, whose choose list 5 gives Off and On. Rows 11 and 12 of synoptic 1 show
            // them, and image 3 and partition 0 are given to every user.
            TestData.Execute(
                "INSERT INTO Processor (ID, Name, Hostname) VALUES (8401, 'Press', :p0);" +
                "INSERT INTO SlaveVar (ID, Device_ID, Sign, DPAddress, DPRawType, DatapointType, RefreshIntervalMilliseconds) VALUES (1, 8401, 'Speed', 'DB1.DBW0', 12, 10, 50), (2, 8401, 'Mode', 'DB1.DBW2', 12, 20, 50);" +
                "INSERT INTO tSMDatapointTypeConfig (DatapointType, DispParam, LowLimit, HighLimit, RangeFullStop, ScaleFactor, MinArg, MaxArg) VALUES (10, 2, 0, 100, 1000, 1, 0, 100), (20, 1, NULL, NULL, NULL, NULL, NULL, NULL);" +
                "INSERT INTO tSMDatapointTypeConfig_Choose (ChooseID, DatapointType) VALUES (5, 20);" +
                "INSERT INTO tSCDispCombi (ID, ChooseID, Text, LanguageID, CountryID, SortOrder) VALUES (0, 5, 'Off', 2, 'en-US', 1), (1, 5, 'On', 2, 'en-US', 2);" +
                "INSERT INTO tSMSynoptics (ID, Name) VALUES (1, 'Line');" +
                "INSERT INTO tSMSynopticsRows (ID, SynopticID, Name, RowOrder, DatapointID1, EnumType1) VALUES (11, 1, 'Speed', 1, 1, 0), (12, 1, 'Mode', 2, 2, 0);" +
                "INSERT INTO tSMSynopticsImages (ID, Name, Permissions) VALUES (3, 'Plan', 32);" +
                "INSERT INTO tSPUsersSynopticsImages (UserID, SynopticImageID, ImageOrder) SELECT UserID, 3, 5 FROM tSPUsers;" +
                "INSERT INTO tSPPartitionsUsers (PartitionID, UserID) SELECT 0, UserID FROM tSPUsers;", plc);
            // The licence features are swapped in through reflection and set back to null in
            // finally, so other tests see the default licence.
            FieldInfo features = typeof(LicenseManager).GetField("features", BindingFlags.NonPublic | BindingFlags.Instance);
            features.SetValue(Bootstrap.License, new LicenseFeatures(null, null, true, false, false));
            try
            {
                var client = new Client();
                await client.LogIn("admin", "secret");

                JObject view = await client.Send("ViewDatapoints-Subscribe", new JProperty("WatchID", 1), new JProperty("SnapshotID", ""));
                Assert.Equal("English", (string)view["DispCommandDescription"]["Name"]);
                JToken rows = view["SynopticList"][0]["Synoptic"];
                Assert.Equal(new[] { "Speed", "Mode" }, rows.Select(row => (string)row["Name"]));
                Assert.Equal(100.0, (double)rows[0]["SynopticRow"][0]["MaxValue"]);
                Assert.Equal("[{\"Value\":0,\"Text\":\"Off\"},{\"Value\":1,\"Text\":\"On\"}]", rows[1]["SynopticRow"][0]["SelectorEvents"].ToString(Formatting.None));
                Assert.Equal("Plan", (string)view["SynopticList"][1]["Name"]);
                // The first read of the PLC brings the values.
                Assert.Equal(2, (await client.Reply())["Synoptic"].Count());

                // Speed sits at DB1.DBW0, so this write shows up as a push for row 11.
                PlcDataArea.Of(plc).Write("DB1.DBW0", new long[] { 500 });
                Assert.Equal("11 500", Pushed(await client.Reply()));

                // Writing 25 through the view echoes UpdateTag 7, pushes the new value and leaves
                // it in the PLC.
                JObject update = await client.Send("ViewDatapoints-Update", new JProperty("Updates", JObject.Parse("{'SynopticID':'1','UpdateTag':7,'Synoptic':[{'DispCommandCommandType':'11','Value':[25.0]}]}")));
                Assert.Equal(7, (int)update["UpdateTag"]);
                Assert.Equal("11 25", Pushed(await client.Reply()));
                Assert.Equal(new long[] { 25 }, PlcDataArea.Of(plc).Read("DB1.DBW0"));

                Assert.Null(await client.Send("ViewDatapoints-Cancel"));
                // After Cancel, a PLC change brings no push.
                PlcDataArea.Of(plc).Write("DB1.DBW0", new long[] { 700 });
                Assert.Null(await client.Reply());
            }
            finally
            {
                features.SetValue(Bootstrap.License, null);
            }
        }

        [Fact]
        public async Task MessagesWaitingForTheSessionWhileItClosesAreDropped()
        {
            var channel = new StreamSession("session", true, true);
            var session = new DatapointSession(channel);
            await channel.OpenAsync("127.0.0.1");
            // Holding the session's gate keeps both messages waiting while Close runs.
            var gate = (SemaphoreSlim)typeof(DatapointSession).GetField("gate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);

            await gate.WaitAsync();
            Task close = channel.Close();
            Task[] messages = { channel.HandleMessageAsync("{'MessageClass':'EditMsg'}"), channel.HandleMessageAsync("{'MessageClass':'EditMsg'}") };
            gate.Release();

            await close;
            // Both must finish within two seconds of the gate being released.
            Assert.True(Task.WaitAll(messages, 2000));
        }

        [Fact]
        public async Task AButtonWhoseResetWriteFailsTakesPressesAgain()
        {
            // The list is kept sorted. The complement of BinarySearch's result is the index where
            // the missing 13 belongs.
            var pendingWrites = (List<long>)typeof(DatapointSession).GetField("pendingWrites", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (pendingWrites)
                pendingWrites.Insert(~pendingWrites.BinarySearch(13), 13);
            OpcUaNodeBase plc = new PlcDevice { ID = 8501, Name = "Press", ipAddress = "plc-" + Guid.NewGuid().ToString("N") }.ResolveTyped();
            var reset = new OpcUaNodeBase.NodeReference { attributes = new OpcUaNodeBase.VariableDescriptor { displayName = "Button", isReadOnly = true } };
            MethodInfo deliver = typeof(DatapointSession).GetMethod("DeliverAfterDelayAsync", BindingFlags.NonPublic | BindingFlags.Instance);

            // The reset write for ID 13 must fail, and 13 must then be gone from the pending
            // writes.
            await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)deliver.Invoke(new Client().Session, new object[] { 13L, plc, reset, null, 0 }));
            Assert.DoesNotContain(13L, pendingWrites);
        }

        [Theory]
        [InlineData("ViewDatapoints.Watch")]
        [InlineData("User.Settings")]
        public async Task SubProtocolMessagesOutsideTheProtocolAreAnsweredWithAnError(string messageClass)
        {
            // The reply names the message class in its error.
            JObject reply = await new Client().Send(messageClass);

            Assert.False((bool)reply["Success"]);
            Assert.Contains(messageClass, (string)reply["ErrorDescription"]);
        }
    }
}
