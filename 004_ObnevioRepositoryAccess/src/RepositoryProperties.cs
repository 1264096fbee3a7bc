/*
 * Holds repository settings as independent read-write auto-properties, grouped by name into
 * database, search and volume values; it has no validation or logic, so callers must check values
 * themselves.
 */
using System;
using System.Security.Principal;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    public class RepositoryProperties
    {
        public String Name { get; set; }
        public SqlDbmsType Dbms{ get; set; }
        public String DatabaseServer { get; set; }
        public String DatabaseName { get; set; }
        public String SqlUserId { get; set; }
        public String SqlPassword { get; set; }
        public String RepositoryDirectory{ get; set; }
        public String OracleDriver { get; set; }
        public String SearchUrl { get; set; }
        /// <summary>
        /// Left unset this is 0, the Int32 default, and nothing here rejects an out-of-range port.
        /// </summary>
        public Int32 SearchPort { get; set; }
        public String SearchLanguage { get; set; }
        public String SearchDirectory { get; set; }
        public String VolumeName { get; set; }
        public String VolumePath { get; set; }
        /// <summary>
        /// Defaults to false when never assigned.
        /// </summary>
        public Boolean IsCreateDatabase { get; set; }
    }
}
