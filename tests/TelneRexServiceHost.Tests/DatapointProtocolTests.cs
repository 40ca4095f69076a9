using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using App.Core;
using Newtonsoft.Json.Linq;
using TelneRex.Code.ServiceHostInterface;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class DatapointProtocolTests : IDisposable
    {
        private static readonly List<Client> clients = new List<Client>();

        public DatapointProtocolTests()
        {
            TestData.NewDataDirectory();
            HostInterface.ResetAdminPassword("secret");
        }

        // Closing the channels logs their users out, as a client that goes away does.
        public void Dispose()
        {
            foreach (Client client in clients)
                client.Channel.Close().Wait();
            clients.Clear();
        }

        /// <summary>
        /// A long-polling client, joined to its datapoint session as SessionHandler joins them.
        /// </summary>
        private class Client
        {
            internal readonly StreamSession Channel = new StreamSession("session", true, true);

            internal readonly DatapointSession Session;

            internal Client()
            {
                clients.Add(this);
                Session = new DatapointSession(Channel);
                Channel.SetWebSocketAsync("127.0.0.1").Wait();
            }

            internal async Task<JObject> Send(string messageClass, params JProperty[] properties)
            {
                var message = new JObject(properties);
                message.AddFirst(new JProperty("MessageClass", messageClass));
                await Channel.ConsumeMessageAsync(message.ToString());
                return await Reply();
            }

            // The next reply the session queued for a poll, or null when none comes.
            internal async Task<JObject> Reply()
            {
                if (!await Channel.QueuedItems.WaitAsync(500))
                    return null;
                SessionHandler.QueuedMessage message;
                Channel.Outbox.TryDequeue(out message);
                Channel.WriteLock.Release();
                return JObject.Parse(Encoding.UTF8.GetString(message.Payload));
            }

            internal Task<JObject> LogIn(string loginname, string password, bool forceLogoff = false)
            {
                return Send("Login", new JProperty("Loginname", loginname), new JProperty("Password", password), new JProperty("ForceLogoff", forceLogoff));
            }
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
