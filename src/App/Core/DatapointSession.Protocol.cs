using System;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using App.Core.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Core
{
    internal partial class DatapointSession
    {
        /// <summary>
        /// The channel opened: the session starts with a new, logged-out user.
        /// </summary>
        private void BeginSession(string message)
        {
            this.User = new UserAccount();
        }

        /// <summary>
        /// The channel closed: the view is dropped and the user logged out.
        /// </summary>
        private void EndSession()
        {
            this.DropView();
            this.LogOut(this.User);
        }

        /// <summary>
        /// Sends a reply to the client as JSON text.
        /// </summary>
        internal void SendReply(JObject reply)
        {
            this.channel.QueueMessage(ChannelBase.Utf8.GetBytes(reply.ToString(Formatting.None)), false);
        }

        /// <summary>
        /// Logs the user in when the login name exists and the password matches its stored hash;
        /// otherwise the user stays logged out.
        /// </summary>
        private void LogIn(UserAccount user, string loginname, string password, bool forceLogoff)
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT UserID, FullName, Loginname, Permissions, PasswordHash FROM tSPUsers WHERE Loginname = :pLogin";
                    DatabaseSettings.AddParameter(command, "pLogin", loginname);
                    using (DbDataReader reader = command.ExecuteReader())
                        if (reader.Read() && !reader.IsDBNull(reader.GetOrdinal("PasswordHash"))
                            && UserAccount.CheckPassword(password, reader.GetString(reader.GetOrdinal("PasswordHash"))))
                            user.LogIn(reader, forceLogoff);
                }
            }
        }

        private void LogOut(UserAccount user)
        {
            user.LogOut();
        }

        /// <summary>
        /// Drops the current view. Clearing a subscription's callback detaches it, because
        /// updates skip subscriptions without one; the nodes the view resolved are released.
        /// </summary>
        private void DropView()
        {
            if (this.subscriptions != null)
                foreach (var subscription in this.subscriptions)
                    if (subscription.Subscription != null)
                        subscription.Subscription.onChange = null;
            if (this.groups != null)
                foreach (var group in this.groups)
                    foreach (var item in group.Items)
                        foreach (var node in item.Nodes)
                            node?.Dispose();
            this.groups = null;
            this.subscriptions = null;
        }

        /// <summary>
        /// ViewDatapoints messages beyond Subscribe, Cancel and Update are not part of this
        /// protocol; the error reply names the class.
        /// </summary>
        private void HandleViewDatapointsMessage(JObject request, string messageClass)
        {
            throw new NotSupportedException("Unsupported message class " + messageClass + ".");
        }

        /// <summary>
        /// User messages are not part of this protocol; the error reply names the class.
        /// </summary>
        private void HandleUserMessage(JObject request, string messageClass)
        {
            throw new NotSupportedException("Unsupported message class " + messageClass + ".");
        }

        /// <summary>
        /// The watch list of a subscription without a snapshot id is the logged-in user's own.
        /// A user without a row has none, which the error reply shows as such.
        /// </summary>
        private long OwnWatchUserId(DbCommand command)
        {
            command.CommandText = "SELECT UserID FROM tSPUsers WHERE UserID = :pUser";
            DatabaseSettings.AddParameter(command, "pUser", this.User.UserID);
            object id = command.ExecuteScalar();
            command.Parameters.Clear();
            if (id == null)
                throw new StorageException();
            return (long)id;
        }

        /// <summary>
        /// A user may view the given watch list when it is the user's own or they share a
        /// partition.
        /// </summary>
        private bool CanViewWatchList(long id, DbCommand command)
        {
            if (this.User.UserID == id)
                return true;
            command.CommandText = "SELECT COUNT(*) FROM tSPPartitionsUsers Own INNER JOIN tSPPartitionsUsers Other ON Own.PartitionID = Other.PartitionID WHERE Own.UserID = :pUser AND Other.UserID = :pWatch";
            DatabaseSettings.AddParameter(command, "pUser", this.User.UserID);
            DatabaseSettings.AddParameter(command, "pWatch", id);
            var count = (long)command.ExecuteScalar();
            command.Parameters.Clear();
            return count > 0;
        }

        /// <summary>
        /// Adds the event count of the watch user's partition, keyed by the partition.
        /// </summary>
        private void AddEventCount(DbCommand command, JObject counts, long watchUserId, long partition)
        {
            command.CommandText = "SELECT tSMConfig.DatapointEventCount FROM tSPPartitionsUsers INNER JOIN tSMConfig ON tSPPartitionsUsers.PartitionID = tSMConfig.Partition WHERE tSPPartitionsUsers.UserID = :pWatch AND tSMConfig.Partition = :pPartition";
            DatabaseSettings.AddParameter(command, "pWatch", watchUserId);
            DatabaseSettings.AddParameter(command, "pPartition", partition);
            object count = command.ExecuteScalar();
            command.Parameters.Clear();
            counts.Add(partition.ToString(CultureInfo.InvariantCulture), count == null || count is DBNull ? 0L : (long)count);
        }

        /// <summary>
        /// Looks up a user by login name and sends the full name, or null for an unknown name.
        /// </summary>
        private async Task SendFullNameAsync(string name)
        {
            using (DbConnection connection = DatabaseSettings.CreateConnection())
            {
                await connection.OpenAsync();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT FullName FROM tSPUsers WHERE Loginname = :pLogin";
                    DatabaseSettings.AddParameter(command, "pLogin", name);
                    object fullName = await command.ExecuteScalarAsync();
                    this.SendReply(new JObject(
                        new JProperty(Resources.ApiKeyLoginname, name),
                        new JProperty(Resources.ApiKeyFullname, fullName as string)));
                }
            }
        }
    }
}
