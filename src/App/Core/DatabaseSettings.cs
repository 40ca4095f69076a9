using System;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace App.Core
{
    /// <summary>
    /// The SQLite database of the data directory. A directory without one gets it created from
    /// the schema shipped in the assembly.
    /// </summary>
    internal static class DatabaseSettings
    {
        internal const string FileName = "TelneRex.sqlite";

        private static string connectionString;

        /// <summary>
        /// Open must run before CreateConnection, because connectionString stays null until it is
        /// set here.
        /// </summary>
        internal static void Open(string dataDirectory)
        {
            string path = Path.Combine(dataDirectory, FileName);
            // Existence is checked before any connection opens, because opening a SQLite
            // connection creates a missing file.
            bool create = !File.Exists(path);
            connectionString = "Data Source=" + path;
            if (!create)
                return;
            using (var reader = new StreamReader(typeof(DatabaseSettings).Assembly.GetManifestResourceStream("App.Core.Schema.sql")))
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = reader.ReadToEnd();
                    command.ExecuteNonQuery();
                }
            }
        }

        internal static DbConnection CreateConnection()
        {
            return new SqliteConnection(connectionString);
        }

        internal static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull.Value, because ADO.NET treats a parameter with a null
            // Value as unset rather than as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
