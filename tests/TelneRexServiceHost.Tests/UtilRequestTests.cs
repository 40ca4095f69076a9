using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class UtilRequestTests : IDisposable
    {
        public void Dispose()
        {
            // Closes every client after each test so open connections don't reach other tests.
            Client.CloseAll();
        }

        [Fact]
        public async Task UtilRequestAppliesNewCommandsOnceAndReportsNameAndValues()
        {
            TestData.NewDataDirectory();
            TestData.Execute(
                "INSERT INTO Processor (ID, Name, Hostname) VALUES (8301, 'Press', :p0);" +
                "INSERT INTO SlaveVar (ID, Device_ID, Sign, DPAddress, DPRawType, DPLength) VALUES (1, 8301, 'Count', 'DB1.DBW0', 12, 2), (2, 8301, 'Speed', 'DB1.DBD4', 21, 1);", "plc-" + Guid.NewGuid().ToString("N"));
            var client = new Client();

            JObject first = await client.Send("Util", new JProperty("Processor", 8301), new JProperty("Config", JObject.Parse("{'FbeDataIndex':3,'Commands':{'1':[4,5],'2':[2.5]}}")));
            // The same index again is a resent request: its commands are not applied.
            JObject resent = await client.Send("Util", new JProperty("Processor", 8301), new JProperty("Config", JObject.Parse("{'FbeDataIndex':3,'Commands':{'1':[9,9]}}")));

            // Both replies carry the first request's values keyed by SlaveVar ID; the resent 9s
            // never reach Count.
            var expected = JObject.Parse("{'ReplyClass':'Util','Name':'Press','FbeDataIndex':3,'Value':{'1':[4,5],'2':[2.5]}}");
            Assert.True(JToken.DeepEquals(expected, first), first?.ToString());
            Assert.True(JToken.DeepEquals(expected, resent), resent?.ToString());
        }
    }
}
