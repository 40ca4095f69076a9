using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using App.Core;
using App.Pipeline;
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
        /// A new data directory, opened by the core as the host opens it.
        /// </summary>
        internal static string NewDataDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "telnerex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            HostInterface.Initialize(directory);
            return directory;
        }

        internal static void Execute(string sql)
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
