using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using App.Core;
using App.Pipeline;
using Newtonsoft.Json.Linq;
using TelneRex.Code.ServiceHostInterface;
using Xunit;

// The core keeps its data directory in static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneRexServiceHost.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// The tests run behind the licence: it is loaded as Main loads it.
        /// </summary>
        static TestData()
        {
            typeof(Bootstrap).GetProperty("License", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new LicenseManager());
        }

        /// <summary>
        /// A new data directory, opened by the core as the host opens it, in English.
        /// </summary>
        internal static string NewDataDirectory()
        {
            AppEnvironment.LanguageId = 2;
            AppEnvironment.Culture = CultureInfo.GetCultureInfo("en-US");
            string directory = Path.Combine(Path.GetTempPath(), "telnerex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            HostInterface.Initialize(directory);
            return directory;
        }

        // The values are the parameters :p0, :p1 and so on.
        internal static void Execute(string sql, params object[] values)
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        DatabaseSettings.AddParameter(command, "p" + i, values[i]);
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// A long-polling client, joined to its datapoint session as SessionHandler joins them.
    /// </summary>
    internal class Client
    {
        private static readonly List<Client> clients = new List<Client>();

        internal readonly StreamSession Channel = new StreamSession("session", true, true);

        internal readonly DatapointSession Session;

        internal Client()
        {
            clients.Add(this);
            Session = new DatapointSession(Channel);
            Channel.OpenAsync("127.0.0.1").Wait();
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

        // Closing the channels logs their users out, as a client that goes away does.
        internal static void CloseAll()
        {
            foreach (Client client in clients)
                client.Channel.Close().Wait();
            clients.Clear();
        }
    }
}
