using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// A read-only stream of the audit log the options select.
    /// </summary>
    internal sealed class AuditLogStream : ObnevioReadStream
    {
        /// <summary>
        /// The options build the URI, which throws when they select no log.
        /// </summary>
        internal AuditLogStream(AuditLogOptions options, Session session)
            : base(GetUri(options), session)
        {
        }

        /// <summary>
        /// A filter is sent as the audit mask and a comma-separated list of entry ids.
        /// </summary>
        private static HttpUrl GetUri(AuditLogOptions options)
        {
            HttpUrl uri = options.GetUri();
            if (options.Filtered)
            {
                uri.InsertQuery("auditmask", ((long)options.AuditFilterMask).ToString(CultureInfo.InvariantCulture));
                if (options.EntryIds != null && options.EntryIds.Count > 0)
                {
                    uri.InsertQuery("entryids", String.Join(",", options.EntryIds));
                }
            }
            return uri;
        }
    }
}
