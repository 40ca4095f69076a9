using System.Data.Common;

namespace App.Core
{
    /// <summary>
    /// Reads the rights of a database row.
    /// </summary>
    internal class BootstrapHelper
    {
        public BootstrapHelper()
        {
        }

        /// <summary>
        /// The Permissions column of the reader's current row.
        /// </summary>
        internal static Permission ReadPermissions(DbDataReader reader)
        {
            return (Permission)reader.GetInt64(reader.GetOrdinal("Permissions"));
        }
    }
}
