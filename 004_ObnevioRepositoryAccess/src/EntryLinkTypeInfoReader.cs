using System;
using System.Linq;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Provides methods for reading a collection of <see cref="EntryLinkTypeInfo"/> objects,
  /// which represent entry link types on a Obnevio repository.
  /// </summary>
  /// <seealso cref="EntryLinkTypeInfo"/>
  public sealed class EntryLinkTypeInfoReader : ObnevioObjectReader<EntryLinkTypeInfo>
  {
    Session session;
    HttpClient.HttpRequest request;
    HttpClient.HttpResponse response;
    XmlReader reader;

    /// <summary>
    /// Gets a value that indicates whether the reader is closed.
    /// </summary>
    public override bool IsClosed { get { return session == null; } }

    internal EntryLinkTypeInfoReader(Session session)
    {
      this.session = session;
      // Any failure before the end of the constructor closes whatever reader, response or request
      // was already opened, since the caller never receives the object and cannot close it.
      bool ok = false;
      try
      {
        this.request = session.CreateRequest(new HttpUrl("/+LF/linktype/"));
        // Reset sends the request and positions the reader at the collection element, so a failed
        // send or a bad response surfaces here as an exception.
        Reset();
        ok = true;
      }
      finally
      {
        if (!ok)
        {
          if (reader != null) reader.Close();
          if (response != null) response.Close();
          if (request != null) request.Close();
        }
      }
    }

    /// <summary>
    /// Closes the reader.
    /// </summary>
    public override void Close()
    {
      if (!IsClosed)
      {
        this.current = null;
        if (this.reader != null)
          this.reader.Close();
        this.reader = null;
        if (this.response != null)
          this.response.Close();
        this.response = null;
        this.request.Close();
        this.request = null;
        this.session = null;
      }
    }

    /// <summary>
    /// Advances to next <see cref="EntryLinkTypeInfo"/> object to be read.
    /// </summary>
    /// <returns><b>false</b> if no more objects are available to read; otherwise, <b>true</b>.</returns>
    public override bool Read()
    {
      // A Reset that failed leaves no reader until a Reset succeeds.
      if (IsClosed || reader == null)
        throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

      // Each call skips ahead to the next linktype element; once none remain the reader stays open
      // and Read keeps returning false.
      if (!reader.ReadToFollowing("linktype", "http://obnevio.com/namespaces/cr/"))
        return false;

      // A fresh object is made per element, so earlier results returned by Read are not
      // overwritten.
      current = new EntryLinkTypeInfo(session);
      current.FromXml(reader);
      return true;
    }

    /// <summary>
    /// Restarts reading from the first <see cref="EntryLinkTypeInfo"/> object.
    /// </summary>
    public override void Reset()
    {
      if (IsClosed)
        throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

      if (this.reader != null)
      {
        this.reader.Close();
        this.reader = null;
      }
      if (this.response != null)
      {
        this.response.Close();
        this.response = null;
      }

      // The same request object is sent again on every Reset, so restarting reads the collection
      // from the server from the start.
      this.response = this.session.SendRequest(this.request);
      if ((int)this.response.StatusCode != 200)
      {
        this.response.Close();
        throw ProtocolUtil.DecodeError(this.response);
      }

      this.reader = XmlUtil.GetStdReader(this.response.GetResponseStream());

      // The response must contain a col element before any linktype elements; without it the data
      // is treated as malformed.
      if (!this.reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

      current = null;
    }
  }
}
