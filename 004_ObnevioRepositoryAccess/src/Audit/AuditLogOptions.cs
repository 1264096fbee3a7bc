using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Policy;
using System.Runtime.Serialization.Formatters.Binary;
using Properties = Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Options for building an audit log download request; GetUri turns them into the request path
    /// and query.
    /// </summary>
    public sealed class AuditLogOptions
    {

        /// <summary>
        /// Value used to indicate if getting the current audit log
        /// </summary>
        private bool getCurrent = true;

        /// <summary>
        /// Value used to indicate the preferred mask used for filtering audit lines.
        /// </summary>
        private AuditClasses auditMask;

        /// <summary>
        /// Indicates when our time span starts.
        /// </summary>
        private DateTime start = DateTime.MaxValue;

        /// <summary>
        /// Indicates when our time span ends.
        /// </summary>
        private DateTime end = DateTime.MaxValue;

        /// <summary>
        /// Linear collection of entry IDs we care about
        /// </summary>
        private ICollection<int> entryIds;

        /// <summary>
        /// Maximum supported audit log format version.
        /// </summary>
        private int maxLogFormatVersion = 1;

        /// <summary>
        /// Name of a specific stored log, used by GetUri only when Current is false and no date
        /// range is set.
        /// </summary>
        private string logName;


        /// <summary>
        /// Indicates if the receiver is to be used to fetch the current/
        /// active audit log.
        /// </summary>
        public bool Current { get { return this.getCurrent; } set { this.getCurrent = value; } }

        /// <summary>
        /// Indicates if the receiver is to be used to fetch audit logs
        /// for a specific time span.
        /// </summary>
        public bool DateRange
        {
            get
            {
                // DateTime.MaxValue marks an unset bound, so a range counts as present once either
                // bound has been assigned.
                return this.start != DateTime.MaxValue || this.end != DateTime.MaxValue;
            }
        }

        public string LogName
        {
            get
            {
                return this.logName;
            }
            set
            {
                this.logName = value;
            }
        }

        /// <summary>
        /// Indicates if the receiver has been initialized to download a 
        /// subset of documents.
        /// </summary>
        public bool Filtered
        {
            get
            {
                // An empty entry ID collection does not count as a filter, the same as a null one.
                return this.auditMask != AuditClasses.None ||
                    (this.entryIds != null && this.entryIds.Count > 0);
            }
        }

        /// <summary>
        /// Gets or sets the audit mask to filter audit activities by.
        /// </summary>
        /// <value>
        /// A <see cref="Obnevio.RepositoryAccess.AuditClasses"/> enumeration
        /// indicating the audit masks to filter audit activities by.
        /// </value>
        public AuditClasses AuditFilterMask
        {
            get { return this.auditMask; }
            set { this.auditMask = value; }
        }

        /// <summary>
        /// Gets or sets the collection of entry IDs the audit log ought to
        /// be filtered by.
        /// </summary>
        /// <value>
        /// A <see cref="T:System.Collections.Generic.ICollection`1" /> collection
        /// containing the IDs of focused entires the user would like to extract
        /// audit activities from.
        /// </value>
        public ICollection<int> EntryIds
        {
            get { return this.entryIds; }
            set { this.entryIds = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to attempt recovery on audit log corruption.
        /// </summary>
        /// <value>
        /// A value indicating whether to attempt recovery on audit log corruption.
        /// </value>
        public bool AttemptRecovery { get; set; }

        /// <summary>
        /// Gets or sets the max supported audit log format version. For advanced users only.
        /// </summary>
        /// <value>
        /// The max supported audit log version.
        /// </value>
        public int MaxLogFormatVersion {
            get { return this.maxLogFormatVersion; }
            set { this.maxLogFormatVersion = value; }
        }

        /// <summary>
        /// Gets or sets the inclusive time the audit log starts.
        /// </summary>
        public DateTime StartTimeStamp
        {
            get
            {
                return this.start;
            }

            set
            {
                this.start = value;

                // Keeps start no later than end; a start past the end drags the end forward to it.
                if (this.end.CompareTo(this.start) < 0)
                {
                    // With both bounds still at MaxValue, any earlier start also leaves end at
                    // MaxValue, so the range stays open-ended until EndTimeStamp is set.
                    this.end = this.start;
                }
            }
        }

        /// <summary>
        /// Gets or sets the exclusive time the audit log ends.
        /// </summary>
        /// <remarks>
        /// The audit log do not contain events up until now, they only contain events
        /// up until the last audit log generation.
        /// </remarks>
        public DateTime EndTimeStamp
        {
            get
            {
                return this.end;
            }

            set
            {
                this.end = value;

                // Keeps start no later than end; an end before the start pulls the start back to
                // it, leaving an empty span.
                if (this.end.CompareTo(this.start) < 0)
                {
                    this.start = this.end;
                }
            }
        }

        /// <summary>
        /// Assembles a <see cref="T:System.Uri" /> from the options.
        /// </summary>
        /// <returns>
        /// The <see cref="T:System.Uri" /> to the target resource.
        /// </returns>
        /// <exception cref="InvalidOperationException">The receiver identifies
        /// neither the current log, a date range, nor a log name.</exception>
        internal HttpUrl GetUri()
        {
            // The path segment is picked by precedence: Current wins over a date range, which wins
            // over a log name.
            HttpUrl uri = new HttpUrl("/+LF/auditlog");

            // Current defaults to true, so callers wanting a range or a named log must set it to
            // false first.
            if (this.Current)
            {
                uri.AddPathComponent("GetCurrent");
            }
            else if (this.DateRange)
            {
                uri.AddPathComponent("DateRange");
            }
            else if (!string.IsNullOrEmpty(this.LogName))
            {
                uri.AddPathComponent(this.LogName);
            }
            else
            {
                // Thrown only when Current is false, no bound has been set and LogName is null or
                // empty.
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (this.Current)
            {
                uri.InsertQuery("current", "true");
            }
            else if (this.DateRange)
            {
                // The "r" format writes RFC 1123 text such as "Tue, 05 Mar 2024 14:30:00 GMT"; the
                // value is written as stored, with no conversion to UTC.
                uri.InsertQuery("startdate", string.Format(CultureInfo.InvariantCulture,"{0:r}", this.start));
                uri.InsertQuery("enddate", string.Format(CultureInfo.InvariantCulture,"{0:r}", this.end));
                // The recovery flag is sent only with a date range; for the current or a named log
                // it is not sent.
                uri.InsertQuery("attemptRecovery", this.AttemptRecovery ? "t" : "f");
            }
            
            // Sent on every request, whichever log is chosen.
            uri.InsertQuery("maxauditversion", this.maxLogFormatVersion);
                         
            return uri;
        }
    }
}
