using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using App.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class UtilRequestTests
    {
        private class Channel : ChannelBase
        {
            public readonly BlockingCollection<string> Sent = new BlockingCollection<string>();

            public Channel()
                : base(false, false)
            {
            }

            protected override Task SendBytesAsync(byte[] data, bool binary)
            {
                Sent.Add(Encoding.UTF8.GetString(data));
                return Task.CompletedTask;
            }

            public override Task ConnectAsync()
            {
                return Task.CompletedTask;
            }

            public override void KeepAlive()
            {
            }

            public JObject Ask(string message)
            {
                string reply;
                Assert.True(HandleIncomingMessageAsync(message).Wait(5000));
                Assert.True(Sent.TryTake(out reply, 5000));
                return JObject.Parse(reply);
            }
        }

        [Fact]
        public void UtilRequestAppliesNewCommandsOnceAndReportsNameAndValues()
        {
            TestData.NewDataDirectory();
            TestData.Execute(
                "INSERT INTO Processor (ID, Name, Hostname) VALUES (8301, 'Press', 'plc-" + Guid.NewGuid().ToString("N") + "');" +
                "INSERT INTO SlaveVar (ID, Device_ID, Sign, DPAddress, DPRawType, DPLength) VALUES (1, 8301, 'Count', 'DB1.DBW0', 12, 2), (2, 8301, 'Speed', 'DB1.DBD4', 21, 1);");
            var channel = new Channel();
            new DatapointSession(channel);
            Assert.True(channel.HandleConnectionOpenAsync(string.Empty).Wait(5000));

            JObject first = channel.Ask("{'MessageClass':'Util','Processor':8301,'Config':{'FbeDataIndex':3,'Commands':{'1':[4,5],'2':[2.5]}}}");
            // The same index again is a resent request: its commands are not applied.
            JObject resent = channel.Ask("{'MessageClass':'Util','Processor':8301,'Config':{'FbeDataIndex':3,'Commands':{'1':[9,9]}}}");

            var expected = JObject.Parse("{'ReplyClass':'Util','Name':'Press','FbeDataIndex':3,'Value':{'1':[4,5],'2':[2.5]}}");
            Assert.True(JToken.DeepEquals(expected, first), first.ToString());
            Assert.True(JToken.DeepEquals(expected, resent), resent.ToString());
        }
    }
}
