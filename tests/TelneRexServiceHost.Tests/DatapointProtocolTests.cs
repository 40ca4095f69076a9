using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelneRex.Code.ServiceHostInterface;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class DatapointProtocolTests : IDisposable
    {
        public DatapointProtocolTests()
        {
            TestData.NewDataDirectory();
            HostInterface.ResetAdminPassword("secret");
        }

        public void Dispose()
        {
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

            Assert.Null(await client.Send("EditMsg"));
            Assert.Equal("Edited", client.Session.User.FullName);

            Assert.Null(await client.Send("Logout"));
            TestData.Execute("UPDATE tSPUsers SET FullName = 'Again' WHERE Loginname = 'admin'");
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
            Assert.Equal("This method is can only called if the LIVE_ANY_DP_UPDATE feature is available.", (string)refusal["ErrorDescription"]);

            Assert.Null(await client.Send("ViewDatapoints-Cancel"));
            Assert.Null(await client.Send("ViewDatapoints-Update", new JProperty("Updates", new JObject(new JProperty("SynopticID", "1")))));
        }

        [Theory]
        [InlineData("ViewDatapoints.Watch")]
        [InlineData("User.Settings")]
        public async Task SubProtocolMessagesOutsideTheProtocolAreAnsweredWithAnError(string messageClass)
        {
            JObject reply = await new Client().Send(messageClass);

            Assert.False((bool)reply["Success"]);
            Assert.Contains(messageClass, (string)reply["ErrorDescription"]);
        }
    }
}
