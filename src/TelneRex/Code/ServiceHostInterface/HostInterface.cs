using System.Data.Common;
using App.Core;

namespace TelneRex.Code.ServiceHostInterface
{
    /// <summary>
    /// What the host calls in the core: the assembly resolver, the data directory and the
    /// administrator's password.
    /// </summary>
    public static class HostInterface
    {
        /// <summary>
        /// The core's libraries are embedded in the same assembly as the host's, so the host's
        /// resolver serves both.
        /// </summary>
        public static void ActivateAssemblyResolver()
        {
            Traeger.AssemblyResolver.Activate();
        }

        /// <summary>
        /// Prepares the core for a data directory; its database is created when absent.
        /// </summary>
        public static void Initialize(string dataDirectory)
        {
            AppEnvironment.Initialize(dataDirectory);
            DatabaseSettings.Open(dataDirectory);
        }

        /// <summary>
        /// Sets the administrator's password, creating the administrator, in the core's language,
        /// when the database has none.
        /// </summary>
        public static void ResetAdminPassword(string password)
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE tSPUsers SET PasswordHash = :pHash WHERE Loginname = :pLogin";
                    DatabaseSettings.AddParameter(command, "pHash", UserAccount.HashPassword(password));
                    DatabaseSettings.AddParameter(command, "pLogin", UserAccount.AdministratorLoginname);
                    if (command.ExecuteNonQuery() != 0)
                        return;
                    command.CommandText = "INSERT INTO tSPUsers (Loginname, FullName, Permissions, PasswordHash, UserLanguageID) VALUES (:pLogin, :pFullName, :pPermissions, :pHash, :pLanguage)";
                    DatabaseSettings.AddParameter(command, "pFullName", "Administrator");
                    DatabaseSettings.AddParameter(command, "pPermissions", (long)Permission.All);
                    DatabaseSettings.AddParameter(command, "pLanguage", AppEnvironment.LanguageId);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
