using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using App.Core.Properties;
using S;

namespace App.Core
{
    /// <summary>
    /// The rights a user row grants, stored as flags in tSPUsers.Permissions.
    /// </summary>
    [Flags]
    internal enum Permission : long
    {
        None = 0,
        Send = 1,
        Cancel = 2,
        Acknowledge = 4,
        Resubmit = 8,
        Block = 16,
        ViewAll = 32,
        All = Send | Cancel | Acknowledge | Resubmit | Block | ViewAll,
    }

    /// <summary>
    /// The user of one client session. A new account is logged out; a user can be logged in on one
    /// session at a time.
    /// </summary>
    internal class UserAccount
    {
        internal const string AdministratorLoginname = "admin";

        private const int SaltLength = 16;

        private const int HashLength = 32;

        private const int HashIterations = 10000;

        private static readonly Dictionary<long, UserAccount> loggedIn = new Dictionary<long, UserAccount>();

        private Permission permissions;

        public UserAccount()
        {
            LegacyUserLanguageID = AppEnvironment.LanguageId;
            UserCulture = AppEnvironment.Culture;
            Texts = new UserTexts(UserCulture);
        }

        public long? UserID { get; private set; }

        public string FullName { get; private set; }

        public string Loginname { get; private set; }

        public int LegacyUserLanguageID { get; }

        /// <summary>The user's country, as the name of the culture.</summary>
        public string Country
        {
            get { return UserCulture.Name; }
        }

        public CultureInfo UserCulture { get; }

        public UserTexts Texts { get; }

        public bool HasPermission(Permission required)
        {
            return HasPermission(permissions, required);
        }

        public bool HasPermission(Permission granted, Permission required)
        {
            return (granted & required) == required;
        }

        /// <summary>
        /// Refuses access unless the granted rights hold the required ones.
        /// </summary>
        public void DemandPermission(Permission granted, Permission required)
        {
            if (!HasPermission(granted, required))
                throw new UnauthorizedAccessException("Permission " + required + " is required.");
        }

        /// <summary>
        /// Reloads the user's name and rights after the user data was edited; a user whose row is
        /// gone is logged out.
        /// </summary>
        public void Reload()
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT UserID, FullName, Loginname, Permissions FROM tSPUsers WHERE UserID = :pUser";
                    DatabaseSettings.AddParameter(command, "pUser", UserID);
                    using (DbDataReader reader = command.ExecuteReader())
                        if (reader.Read())
                            Load(reader);
                        else
                            LogOut();
                }
            }
        }

        /// <summary>
        /// Logs in from a tSPUsers row whose password matched. A user logged in on another session
        /// is logged out there only when forceLogoff is set; otherwise this login fails.
        /// </summary>
        internal bool LogIn(DbDataReader reader, bool forceLogoff)
        {
            long id = reader.GetInt64(reader.GetOrdinal("UserID"));
            lock (loggedIn)
            {
                UserAccount other;
                if (loggedIn.TryGetValue(id, out other) && other != this)
                {
                    if (!forceLogoff)
                        return false;
                    other.LogOut();
                }
                loggedIn[id] = this;
            }
            Load(reader);
            return true;
        }

        internal void LogOut()
        {
            lock (loggedIn)
            {
                UserAccount current;
                if (UserID.HasValue && loggedIn.TryGetValue(UserID.Value, out current) && current == this)
                    loggedIn.Remove(UserID.Value);
                UserID = null;
                FullName = null;
                Loginname = null;
                permissions = Permission.None;
            }
        }

        private void Load(DbDataReader reader)
        {
            UserID = reader.GetInt64(reader.GetOrdinal("UserID"));
            FullName = reader.IsDBNull(reader.GetOrdinal("FullName")) ? null : reader.GetString(reader.GetOrdinal("FullName"));
            Loginname = reader.GetString(reader.GetOrdinal("Loginname"));
            permissions = BootstrapHelper.ReadPermissions(reader);
        }

        /// <summary>
        /// A salted PBKDF2 hash of the password, as Base64 of the salt followed by the hash.
        /// </summary>
        internal static string HashPassword(string password)
        {
            var salt = new byte[SaltLength];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            return Convert.ToBase64String(Concat(salt, Derive(password, salt)));
        }

        internal static bool CheckPassword(string password, string stored)
        {
            if (password == null || string.IsNullOrEmpty(stored))
                return false;
            byte[] data = Convert.FromBase64String(stored);
            var salt = new byte[SaltLength];
            Array.Copy(data, salt, SaltLength);
            return Convert.ToBase64String(Concat(salt, Derive(password, salt))) == stored;
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, HashIterations))
                return derive.GetBytes(HashLength);
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }
    }

    /// <summary>
    /// The texts shown to a user, from the core's resources in the user's culture.
    /// </summary>
    internal class UserTexts
    {
        private readonly CultureInfo culture;

        public UserTexts(CultureInfo culture)
        {
            this.culture = culture;
        }

        public string this[UserTextKey key]
        {
            get { return Resources.ResourceManager.GetString(key.ToString(), culture); }
        }
    }
}

namespace S
{
    /// <summary>
    /// The keys of the texts a user is shown; each names a string of the core's resources.
    /// </summary>
    internal enum UserTextKey
    {
        HTMLWatchListNoneDefined,
        HTMLWatchListNotFound,
        LiveListFunc_2100108,
        LogonErrorUserDoesNotExist,
        MessageButtonFBAcknowledge,
        MessageButtonFBCancel,
        MessageButtonFBCancelMarked,
        MessageButtonFBHttpCommand,
        MessageButtonFBRemark,
        MessageButtonFBResubmit,
        MessageButtonFBResubmitMarked,
        MessageButtonFBResubmitSend,
        MessageButtonFBSend,
    }
}
