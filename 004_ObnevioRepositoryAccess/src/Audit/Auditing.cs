using System;
using System.IO;
using System.Security.Principal;
using System.Net;
using System.Xml;

using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Audit;

/// <summary>
/// Provides API features for managing the audit logs in the repository.
/// </summary>
public static class Auditing
{
    /// <summary>
    /// Deletes an audit log
    /// </summary>
    /// <param name="name">The friendly name of the log to delete</param>
    /// <param name="session">The <see cref="Session"/> object</param>
    /// <exception cref="System.ArgumentException">The name was invalid</exception>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c></exception>
    /// <exception cref="System.IO.FileNotFoundException">The specified log does not exist</exception>
    /// <exception cref="System.IO.IOException">An I/O error occurred deleting the log</exception>
    public static void DeleteAuditLog(string name, Session session)
    {
        if (String.IsNullOrEmpty(name))
            throw new ArgumentException(Resources.EIC_INVALID_NAME, nameof(name));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        using (var req = session.CreateRequest(new HttpUrl("/+LF/auditlog")))
        {
            req.Method = "DELETE";
            req.ContentType = "application/xml; charset=\"utf-8\"";

            // The log name goes in the body of the DELETE request rather than in the URL.
            var writer = XmlWriter.Create(req.GetRequestStream());
            writer.WriteStartElement("LF", "auditlog", "http://obnevio.com/namespaces/cr/");
            writer.WriteElementString("LF", "name", "http://obnevio.com/namespaces/cr/", name);
            writer.WriteEndElement();
            writer.Close();

            using (var resp = session.SendRequest(req))
            {
                // Success here is 204 No Content. Any other status, including 200, is decoded as
                // an error.
                if (resp.StatusCode != HttpStatusCode.NoContent)
                    throw ProtocolUtil.DecodeError(resp);
            }
        }
    }

    /// <summary>
    /// Rolls over the current log, archives it, and starts a new log
    /// </summary>
    /// <param name="session">The <see cref="Session"/> object</param>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c></exception>
    /// <exception cref="System.InvalidOperationException">No log was currently active</exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    public static void RolloverCurrentLog(Session session)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        var url = new HttpUrl("/+LF/auditlog");
        // The rollover=t query turns the POST on the log resource into a rollover. A successful
        // reply carries no body.
        url.InsertQuery("rollover", "t");

        using (var req = session.CreateRequest(url))
        {
            req.Method = "POST";

            using (var resp = session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.NoContent)
                    throw ProtocolUtil.DecodeError(resp);
            }
        }
    }

    /// <summary>
    /// Obtains an <see cref="AuditLogReader"/> object to iterate through the list
    /// of all archived logs.
    /// </summary>
    /// <param name="session">The <see cref="Session"/> object</param>
    /// <returns>An <see cref="AuditLogReader"/> object.</returns>
    /// <exception cref="System.ArgumentNullException">The session is <c>null</c>"/></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.IO.IOException">
    ///     An I/O error occurred opening the logs directory.
    /// </exception>
    public static AuditLogReader EnumArchivedAuditLogs(Session session)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // Construction only is done here. Any I/O on the logs directory happens inside the reader.
        return new AuditLogReader(session);
    }

    /// <summary>
    /// Obtains the contents of the current audit log.
    /// </summary>
    /// <param name="maxLogFormatVersion">Indicates the maximum log format that should be returned</param> 
    /// <param name="session">The session object for the connection.</param>
    /// <returns>The contents of the audit log as a stream</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">
    ///     The maximum log format value was not specified (0)
    /// </exception>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c>"/></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.InvalidOperationException">No current log file exists</exception>
    /// <exception cref="System.IO.IOException">
    ///     An I/O error occurred retrieving the logs.
    /// </exception>
    public static Stream GetCurrentLogContents(int maxLogFormatVersion, Session session)
    {
        // Zero and negative values are rejected because the format version starts at 1.
        if (maxLogFormatVersion < 1)
            throw new ArgumentOutOfRangeException(nameof(maxLogFormatVersion));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        return GetLogContents(new()
        {
            Current = true,
            MaxLogFormatVersion = maxLogFormatVersion
        }, session);
    }

    /// <summary>
    /// Retrieves the contents of the specified audit log.
    /// </summary>
    /// <param name="name">The log name</param>
    /// <param name="maxLogFormatVersion">Indicates the maximum log format that should be returned</param> 
    /// <param name="session">The session object</param>
    /// <returns>The contents of the audit log as a stream</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">
    ///     The maximum log format value was not specified (0)
    /// </exception>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c>"/></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.IO.FileNotFoundException">The specified log does not exist.
    /// Use <see cref="EnumArchivedAuditLogs"/> to retrieve the set of existing logs.</exception>
    /// <exception cref="System.IO.IOException">
    ///     An I/O error occurred retrieving the logs.
    /// </exception>
    public static Stream GetLogContents(string name, int maxLogFormatVersion, Session session)
    {
        if (maxLogFormatVersion < 1)
            throw new ArgumentOutOfRangeException(nameof(maxLogFormatVersion));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // The name is not checked here. It is passed as given in the options.
        return GetLogContents(new()
        {
            Current = false,
            LogName = name,
            MaxLogFormatVersion = maxLogFormatVersion
        }, session);
    }

    /// <summary>
    /// Obtains the contents of the current audit log as a stream.
    /// </summary>
    /// <param name="session">The session object for the connection.</param>
    /// <returns>The contents of the audit log as a stream</returns>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c>"/></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.InvalidOperationException">No current log file exists</exception>
    /// <exception cref="System.IO.FileNotFoundException">The specified log does not exist.
    /// Use <see cref="EnumArchivedAuditLogs"/> to retrieve the set of existing logs.</exception>
    /// <exception cref="System.IO.IOException">
    ///     An I/O error occurred retrieving the logs.
    /// </exception>
    public static Stream GetCurrentLogContents(Session session)
    {
        // default to format version 2, which is the default behavior for the API
        return GetCurrentLogContents(2, session);
    }

    /// <summary>
    /// Retrieves the contents of logs for the specified date range
    /// </summary>
    /// <param name="startTimestamp">The minimum timestamp for events retrieved from the logs</param>
    /// <param name="endTimestamp">The last timestamp for events retrieved from the logs</param>
    /// <param name="attemptRecovery">If <c>true</c>, the extraction will attempt to recover unterminated logs</param>
    /// <param name="session">The session object for the connection</param>
    /// <returns>A stream that will contain the logs</returns>
    public static Stream GetLogContentsByDate(DateTime startTimestamp, DateTime endTimestamp, bool attemptRecovery, Session session)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // No format version is set here, so the options keep their own default. The dates are not
        // checked against each other.
        return GetLogContents(new()
        {
            Current = false,
            StartTimeStamp = startTimestamp,
            EndTimeStamp = endTimestamp,
            AttemptRecovery = attemptRecovery
        }, session);
    }
    /// <summary>
    /// Creates an audit reason given an identity.
    /// </summary>
    /// <param name="acct">The identity object representing the user.</param>
    /// <param name="auditEventType">The audit event type.</param>
    /// <param name="session">The session to use.</param> 
    /// <returns>The <see cref="AuditReason"/> object.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///     The user reference or session was <c>null</c>
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    ///     The event type code was outside the supported set of values
    /// </exception>
    public static AuditReason CreateAuditReason(AccountReference acct, AuditEventType auditEventType, Session session)
    {
        if (acct == null)
            throw new ArgumentNullException(nameof(acct));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // The reason is saved to the server before it is returned. If the save fails, the caller
        // gets no object.
        var ar = new AuditReason(acct, auditEventType, session);
        ar.Save();
        return ar;
    }

    /// <summary>
    /// Creates an audit reason given an identity.
    /// </summary>
    /// <param name="ident">The identity object representing the user.</param>
    /// <param name="auditEventType">The audit event type.</param>
    /// <param name="session">The session to use.</param>
    /// <returns>The <see cref="AuditReason"/> object.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///     The user reference or session was <c>null</c>
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    ///     The event type code was outside the supported set of values
    /// </exception>
    public static AuditReason CreateAuditReason(IdentityReference ident, AuditEventType auditEventType, Session session)
    {
        if (ident == null)
            throw new ArgumentNullException(nameof(ident));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        var ar = new AuditReason(ident, auditEventType, session);
        ar.Save();
        return ar;
    }

    /// <summary>
    /// Opens an AuditReasonReader class that contains audit events for the specified account and event type
    /// </summary>
    /// <param name="acct">The user account to enumerate.</param>
    /// <param name="type">The audit event type.</param>
    /// <param name="session">The session to open the stream from.</param>
    /// <returns> The <see cref="AuditReasonReader"/> class for the specified account and audit event.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///     The user reference or session was <c>null</c>
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="IOException">An I/O error occurred accessing the audit log folder</exception>
    public static AuditReasonReader GetAuditReasons(AccountReference acct, AuditEventType type, Session session)
    {
        if (acct == null)
            throw new ArgumentNullException(nameof(acct));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        return new AuditReasonReader(acct.ToSecurityIdentifier(), type, session);
    }

    /// <summary>
    /// Opens an AuditReasonReader class that contains audit events for the specified account and event type
    /// </summary>
    /// <param name="ident">The user account to enumerate.</param>
    /// <param name="type">The audit event type.</param>
    /// <param name="session">The session to open the stream from.</param>
    /// <returns> The <see cref="AuditReasonReader"/> class for the specified account and audit event.</returns>
    /// <exception cref="System.ArgumentNullException">
    ///     The user reference or session was <c>null</c>
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="IOException">An I/O error occurred accessing the audit log folder</exception>
    public static AuditReasonReader GetAuditReasons(IdentityReference ident, AuditEventType type, Session session)
    {
        if (ident == null)
            throw new ArgumentNullException(nameof(ident));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // Translate throws IdentityNotMappedException when the identity cannot be mapped to a SID.
        var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));

        return new AuditReasonReader(sid, type, session);
    }

    /// <summary>
    /// Opens an AuditReasonReader class that contains audit events for the specified user and event type
    /// </summary>
    /// <param name="userName">The user to enumerate.</param>
    /// <param name="type">The audit event type.</param>
    /// <param name="session">The session to open the stream from.</param>
    /// <returns> The <see cref="AuditReasonReader"/> class for the specified account and audit event.</returns>
    /// <exception cref="System.ArgumentException">The user name was Empty or <c>null</c></exception>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="IOException">An I/O error occurred accessing the audit log folder</exception>
    /// <exception cref="System.Security.Principal.IdentityNotMappedException">The audit reasons could not be mapped to a user account</exception>
    public static AuditReasonReader GetAuditReasons(string userName, AuditEventType type, Session session)
    {
        if (String.IsNullOrEmpty(userName))
            throw new ArgumentException(Resources.EIC_INVALID_NAME, nameof(userName));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        return GetAuditReasons(new AccountReference(userName, session), type, session);
    }

    /// <summary>
    /// Opens an AuditReasonReader class that contains audit events for the specified account id and event type
    /// </summary>
    /// <param name="accountId">The user account to enumerate</param>
    /// <param name="type">The audit event type</param>
    /// <param name="session">The session to open the stream from</param>
    /// <returns> The <see cref="AuditReasonReader"/> class for the specified account and audit event</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">The account ID is invalid</exception>
    /// <exception cref="System.ArgumentNullException">The session was <c>null</c></exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="IOException">An I/O error occurred accessing the audit log folder</exception>
    /// <exception cref="System.Security.Principal.IdentityNotMappedException">The audit reasons could not be mapped to a user account</exception>
    public static AuditReasonReader GetAuditReasons(int accountId, AuditEventType type, Session session)
    {
        // Account ids start at 1, so zero and negatives are rejected before any lookup.
        if (accountId < 1)
            throw new ArgumentOutOfRangeException(nameof(accountId));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        return GetAuditReasons(new AccountReference(accountId, session), type, session);
    }

    /// <summary>
    /// Returns a readable Stream object to read audit log contents
    /// </summary>
    /// <param name="options">The <see cref="AuditLogOptions"/> object</param>
    /// <param name="session">The <see cref="Session"/> object</param>
    /// <returns>A readable stream of audit log data</returns>
    /// <exception cref="System.ArgumentNullException">
    ///     The options or session were <c>null</c>
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    ///     An invalid object state existed in the options object
    /// </exception>
    /// <exception cref="System.InvalidOperationException">There is no current log file</exception>
    /// <exception cref="System.IO.IOException">An I/O error occurred retrieving the logs</exception>
    public static Stream GetLogContents(AuditLogOptions options, Session session)
    {
        if (options == null)
            throw new ArgumentNullException(nameof(options));
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        // The returned stream belongs to the caller, who must dispose it. The state of the options
        // is checked by AuditLogStream.
        return new AuditLogStream(options, session);
    }
}
