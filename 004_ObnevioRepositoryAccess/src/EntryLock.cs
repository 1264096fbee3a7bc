using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
using Obnevio.HttpClient;
using Properties = Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  ///   Lock in repository.
  /// </summary>
  [Serializable]
  public class EntryLock : IDisposable
  {
    /// <summary>
    /// This is the requested lock length, sent as "Second-86400". The server may return a different
    /// value, which then replaces the field.
    /// </summary>
    internal static readonly TimeSpan DEFAULT_LOCK_DURATION = new TimeSpan(24, 0, 0);
    private const string DavNs = "DAV:";
    private const string CrNs = "http://obnevio.com/namespaces/cr/";
    private const uint LFL_ERROR_CODE_NO_SUCH_LOCK = 9240;
    private TimeSpan duration = DEFAULT_LOCK_DURATION;

    internal EntryLock(LFLock lockData, Session session)
    {
      this.EntryId = lockData.EntryId;
      // Throws MalformedDataException if the token is not a bracketed form with a colon before the
      // GUID.
      this.LockGuid = ParseLockGuid(lockData.LockToken);
      this.IsActive = true;
      // Only the consistent-read and read-with-check types map to Shared. Every other server lock
      // type is treated as Exclusive.
      if (lockData.LockType == LFLockType.LOCK_TYPE_CONSISTENT_READ ||
         lockData.LockType == LFLockType.LOCK_TYPE_READ_WITH_CHECK)
      {
        this.Type = LockType.Shared;
      }
      else
      {
        this.Type = LockType.Exclusive;
      }

      this.LockToken = this.LockGuid.ToString("D"); // 4-8-4-4-12 format (no braces)
      this.Session = session;
      this.Path = lockData.EntryPath;
      // Locks built from server data were not taken by this client. Locks acquired through
      // LockInternal set this to true.
      this.OwnedByMe = false; // lock was not acquired by us, but by some other client
    }

    internal EntryLock(int entryId, string path, Session session)
    {
      // Fails before any request is sent if there is no authenticated session. The path argument
      // is not stored here.
      if (session == null || !session.IsAuthenticated)
      {
        throw new NoConnectionException();
      }
      this.EntryId = entryId;
      this.Session = session;
    }

    /// <summary>
    ///   Constructs entry lock and will consider options to control its behavior.
    /// </summary>
    internal EntryLock(EntryInfo info, EntryNameOption options)
      : this(info.Id, info.Path, info.Session)
    {
      var additionalHeaders = new Dictionary<string, string>();
      // The autorename header is always sent as T or F. The token-substitution header is sent only
      // when substitution is disabled.
      additionalHeaders.Add("X-LF-Autorename", (options & EntryNameOption.AutoRename) != 0 ? "T" : "F");
      if ((options & EntryNameOption.EnableTokenSubstitution) == 0)
      {
        additionalHeaders.Add("X-LF-Substitute-Tokens", "F");
      }
      additionalHeaders.Add("X-LF-CreateEntry", info.EntryType == EntryType.Folder ? "folder" : "document");
      if (!string.IsNullOrEmpty(info.VolumeName))
      {
        additionalHeaders.Add("X-LF-Volume", info.VolumeName);
      }
      // The LOCK request goes to the path URI because the entry may not exist yet. The server's
      // X-LF-ID reply fills EntryId, which is then copied back into info.
      LockInternal(Entry.GetUri(info.Path), LockType.Exclusive, additionalHeaders, null);
      info.Id = EntryId;
      info.entryLock = this;
    }

    /// <summary>
    ///   Gets the ID of this lock.
    /// </summary>
    public int EntryId
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the GUID that corresponds to the lock token for this lock.
    /// </summary>
    public Guid LockGuid
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the duration of this lock.
    /// </summary>
    public TimeSpan Duration
    {
      get { return this.duration; }
    }

    /// <summary>
    ///   Determines whether the duration of this lock is automatically extended.
    /// </summary>
    public bool AutoRefresh
    {
      get { return true; } // Only auto-refresh lock mode is supported at this time
    }

    /// <summary>
    ///   Determines whether this lock is currently active.
    /// </summary>
    public bool IsActive
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the type of this lock.
    /// </summary>
    public LockType Type
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the lock token for this lock.
    /// </summary>
    public string LockToken
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the session that owns this lock.
    /// </summary>
    public Session Session
    {
      get;
      private set;
    }

    /// <summary>
    ///   Gets the path of the locked entry.
    /// </summary>
    public string Path
    {
      get;
      internal set;
    }

    /// <summary> True if lock is owned by this instance, false if it was acquired by different client. </summary>
    internal bool OwnedByMe
    {
      get;
      private set;
    }

    /// <summary>
    ///   Releases this lock.
    /// </summary>
    public void Unlock()
    {
      if (!this.IsActive)
      {
        return;
      }

      // Without an authenticated session no UNLOCK is sent, but the lock is still dropped from the
      // session and marked inactive.
      if (this.Session != null && this.Session.IsAuthenticated)
      {
        using (var request = this.Session.CreateRequest(GetUri()))
        {
          request.Method = "UNLOCK";
          request.Headers.Add("Lock-Token", ProtocolUtil.GetLockTokenHeader(LockGuid));
          using (var response = this.Session.SendRequest(request))
          {
            if (response.StatusCode != HttpStatusCode.NoContent)
            {
              var errCode = ProtocolUtil.DecodeErrorCode(response.GetResponseHeader("X-LF-ErrorCode"));
              // The no-such-lock error means the server has already released the lock, so it
              // counts as success. Any other non-204 reply throws, and the lock stays active.
              if (errCode != LFL_ERROR_CODE_NO_SUCH_LOCK)
              {
                throw ProtocolUtil.DecodeError(response);
              }
              // NOTE: If we get this error, the lock is already gone from the server, so no worries
            }
          }
        }
      }

      this.Session.RemoveEntryLock(EntryId);
      IsActive = false;
    }

    /// <summary>
    /// Refreshes a lock.
    /// </summary>
    /// <returns>true if successfully refreshed the lock, false otherwise.</returns>
    public bool Refresh()
    {
      if (!this.IsActive)
      {
        return false;
      }

      using (var request = this.Session.CreateRequest(GetUri()))
      {
        request.Method = "LOCK";
        // The untagged If header names the existing token, so the server renews this lock instead
        // of creating a new one.
        request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockGuid));
        // after hitting this timeout, we will assume that the lock is lost and should be refreshed.
        request.ReadWriteTimeout = new TimeSpan(0, 0, 2);
        using (var response = this.Session.SendRequest(request))
        {
          // These statuses mean the server no longer holds the lock. The call returns false
          // instead of throwing, and the lock becomes inactive.
          if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict)
          {
            // Lock was lost
            IsActive = false;
            return false;
          }

          if (response.StatusCode != HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }

          // An empty 200 reply is treated as malformed. ParseLockResponse is not reached in that
          // case.
          if (response.ContentLength == 0)
          {
            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
          }

          ParseLockResponse(response);
        }

        this.Session.NoteActivity();
      }

      return true;
    }

    internal void Lock(LockType type)
    {
      LockInternal(GetUri(), type, new Dictionary<string, string>(), null);
    }

    internal void LockWithCheck(LockType type, string etag)
    {
      var additionalHeaders = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(etag))
      {
        additionalHeaders.Add("If-Unmodified-Since", etag);
      }
      LockInternal(GetUri(), type, additionalHeaders, etag);
    }

    private HttpUrl GetUri()
    {
      return Entry.GetUri(EntryId, 0);
    }

    private void LockInternal(HttpUrl url, LockType type, Dictionary<string, string> additionalHeaders, string etag)
    {
      // Type is set before the request is sent, so it still holds the new value if the request
      // throws.
      Type = type;
      using (var request = this.Session.CreateRequest(url))
      {
        request.Method = "LOCK";
        request.ContentType = "application/xml; charset=\"utf-8\"";
        request.Headers.Add("Depth", "0");
        // A zero duration requests an infinite lock. Otherwise the total seconds are sent in
        // invariant form, for example "Second-86400".
        var timeout = duration == TimeSpan.Zero ? "Infinite" : "Second-" + duration.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        request.Headers.Add("Timeout", timeout);
        request.Headers.Add("X-LF-HeaderOnly", "T");
        foreach (var kv in additionalHeaders)
        {
          request.Headers.Add(kv.Key, kv.Value);
        }

        // The body has to be written before SendRequest. When an etag is given, the body asks for
        // write-with-check.
        WriteLockBody(request.GetRequestStream(), type, comment: null, etag: etag, session: this.Session);
        using (var response = this.Session.SendRequest(request))
        {
          // A check lock answers 200 and a plain lock answers 201, so both are accepted.
          if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created) // LockWithCheck returns OK (200) while Lock returns Created (201)
          {
            throw ProtocolUtil.DecodeError(response);
          }

          ParseLockResponse(response);
          // The lock is registered with the session only after the response has been parsed, so a
          // malformed reply leaves it unregistered.
          IsActive = true;
          OwnedByMe = true;
          this.Session.AddEntryLock(this);
        }
      }
    }

    internal static void WriteLockBody(Stream requestStream, LockType type,
      string comment, string etag, Session session)
    {
      var xmlLockinfo = System.Xml.XmlWriter.Create(requestStream);
      xmlLockinfo.WriteStartElement("D", "lockinfo", DavNs);
      xmlLockinfo.WriteAttributeString("xmlns", "LF", null, CrNs);

      xmlLockinfo.WriteStartElement("lockscope", DavNs);
      xmlLockinfo.WriteElementString(type == LockType.Exclusive ? "exclusive" : "shared", DavNs, "");
      xmlLockinfo.WriteEndElement();

      xmlLockinfo.WriteStartElement("locktype", DavNs);
      if (string.IsNullOrEmpty(etag))
      {
        xmlLockinfo.WriteElementString("write", DavNs, "");
      }
      else
      {
        xmlLockinfo.WriteElementString("write-with-check", DavNs, "");
      }
      xmlLockinfo.WriteEndElement();

      xmlLockinfo.WriteStartElement("owner", DavNs);
      // The owner is given as the trustee href of the session user. This needs
      // session.UserIdentity to be non-null.
      xmlLockinfo.WriteElementString("href", DavNs, ProtocolUtil.GetRepositoryHref(session) + "/+LF/trustee/" + session.UserIdentity.Value);
      xmlLockinfo.WriteEndElement();

      if (comment != null)
      {
        xmlLockinfo.WriteElementString("LF", "comment", CrNs, XmlUtil.EscapeXML(comment));
      }

      xmlLockinfo.WriteEndElement();
      xmlLockinfo.Close();
    }

    private int ParseLockResponse(HttpResponse response)
    {
      if (response.Headers.ContainsKey("Lock-Token"))
      {
        LockGuid = ParseLockGuid(response.Headers["Lock-Token"]);
        LockToken = LockGuid.ToString("D"); // 4-8-4-4-12 format (without braces)
      }

      // A reply with no Lock-Token header keeps the previous GUID. A fresh lock with no token
      // stays at Guid.Empty and is rejected here.
      if (LockGuid == Guid.Empty)
      {
        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
      }

      string timeout;
      if (response.Headers.ContainsKey("Timeout"))
      {
        timeout = response.Headers["Timeout"];
        if (timeout.StartsWith("Second-", true, CultureInfo.InvariantCulture))
        {
          // Skips the seven characters of "Second-" and parses the rest as seconds. A value like
          // "Infinite" leaves the duration unchanged.
          this.duration = new TimeSpan(0, 0, int.Parse(timeout.Substring(7), CultureInfo.InvariantCulture));
        }
      }

      if (response.Headers.ContainsKey("X-LF-ID"))
      {
        // When X-LF-ID is present the method returns early, so any timeout in an XML body is not
        // read.
        return this.EntryId = int.Parse(response.Headers["X-LF-ID"], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture);
      }

      if (response.ContentLength > 0)
      {
        // X-LF-HeaderOnly: T prevents XML result
        using (var reader = XmlUtil.GetStdReader(response.GetResponseStream()))
        {
          while (reader.Read())
          {
            if (reader.NodeType != XmlNodeType.Element)
            {
              continue;
            }
            if (reader.NamespaceURI != DavNs || reader.LocalName != "timeout")
            {
              continue;
            }
            timeout = reader.ReadString();
            if (timeout.StartsWith("Second-", true, CultureInfo.InvariantCulture))
            {
              this.duration = new TimeSpan(0, 0, int.Parse(timeout.Substring(7), CultureInfo.InvariantCulture));
            }
          }
        }
      }

      return 0;
    }

    private static Guid ParseLockGuid(string lockToken)
    {
      // Finds the last colon. Then "<urn:uuid:GUID>" yields the text between that colon and the
      // closing ">", which Guid parses.
      var bracePos = lockToken.LastIndexOf(':');
      if (bracePos == -1 || !lockToken.StartsWith("<") || !lockToken.EndsWith(">"))
      {
        throw new MalformedDataException();
      }
      return new Guid(lockToken.Substring(bracePos + 1, lockToken.Length - bracePos - 2));
    }

    /// <summary>
    ///   Releases all resources used by this EntryLock.
    /// </summary>
    public void Dispose()
    {
      Unlock();
    }
  }
}
