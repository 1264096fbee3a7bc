/*
 * Creates, updates, deletes and lists links between repository entries. It writes XML bodies in
 * the CR namespace and sends them through a Session as XLINK, PUT or GET requests against the
 * source entry's URI. The public methods validate their arguments and pass the work to internal
 * request helpers. Each helper turns any status other than 200 OK into the error that ProtocolUtil
 * decodes from the response. Listing parses every entrylink element in the response and, when the
 * server leaves out a source or target path, fetches that path with an extra entry lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  ///   Provides static methods related to entry links.
  /// </summary>
  public static class EntryLink
  {
    private const string DavNs = "DAV:";
    private const string CrNs = "http://obnevio.com/namespaces/cr/";

    /// <summary>
    ///   Create an entry link relationship between an entry and a target entry.
    /// </summary>
    /// <returns> The created entry link. </returns>
    public static EntryLinkInfo Create(EntryInfo source, EntryInfo target, int linkTypeId,
                                       string description, Session session)
    {
      if (source == null)
      {
        throw new ArgumentNullException("source");
      }
      if (target == null)
      {
        throw new ArgumentNullException("target");
      }
      if (linkTypeId < 1)
      {
        throw new ArgumentOutOfRangeException("linkTypeId");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      var info = new EntryLinkInfo()
      {
        SourcePath = source.Path,
        TargetPath = target.Path,
        SourceId = source.Id,
        TargetId = target.Id,
        EntryLinkTypeId = linkTypeId,
        description_ = description,
      };
      // The request goes to the source entry's URI, and the link target is named only inside the
      // XML body.
      return Create(Entry.GetUri(source.Id), info, session);
    }

    /// <summary>
    ///   Delete an entry link.
    /// </summary>
    public static void Delete(int sourceId, int targetId, int entryTypeId, Session session)
    {
      if (sourceId < 1)
      {
        throw new ArgumentOutOfRangeException("sourceId");
      }
      if (entryTypeId < 1)
      {
        throw new ArgumentOutOfRangeException("entryTypeId");
      }
      if (targetId < 1)
      {
        throw new ArgumentOutOfRangeException("targetId");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      // The arguments are reordered to match SendDeleteRequest's parameter order, and entryTypeId
      // is written as the linktypeid element.
      SendDeleteRequest(sourceId, entryTypeId, targetId, session);
    }

    /// <summary>
    ///  Delete an entry link.
    /// </summary>
    public static void Delete(EntryLinkInfo linkInfo, Session session) 
    {
      if (linkInfo == null)
      {
        throw new ArgumentNullException("linkInfo");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      // A link is identified by its source id, target id and link type id, so those three fields
      // must be set on linkInfo.
      Delete(linkInfo.SourceId, linkInfo.TargetId, linkInfo.EntryLinkTypeId, session);
    }

    /// <summary>
    ///   Update an entry link.
    /// </summary>
    public static void Update(EntryLinkInfo linkInfo, Session session)
    {
      if (linkInfo == null)
      {
        throw new ArgumentNullException("linkInfo");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      UpdateRequest(linkInfo, session);
    }

    /// <summary>
    ///   Get all entry links from an entry.
    /// </summary>
    /// <returns> All entry links. </returns>
    public static EntryLinkCollection GetEntryLinks(int entryId, Session session)
    {
      if (entryId < 1)
      {
        throw new ArgumentOutOfRangeException("entryId");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      return GetEntryLinksByEntry(Entry.GetUri(entryId), session);
    }

    /// <summary>
    ///   Get all entry links from an entry.
    /// </summary>
    /// <returns> All entry links. </returns>
    public static EntryLinkCollection GetEntryLinks(string entryPath, Session session)
    {
      // The path must start with a backslash, so both null and "Docs\\a" are rejected before any
      // request is made.
      if (entryPath == null || !entryPath.StartsWith("\\", StringComparison.Ordinal))
      {
        throw new ArgumentException("EntryPath is invalid.", "entryPath");
      }
      if (session == null)
      {
        throw new ArgumentNullException("session");
      }

      return GetEntryLinksByEntry(Entry.GetUri(entryPath), session);
    }

    internal static void UpdateRequest(EntryLinkInfo info, Session session)
    {
      // The PUT goes to the source entry's URI with notes=1 added, and its body carries the
      // target, the link type and, only when it is non-empty, the description.
      using (HttpRequest request = session.CreateRequest(GetUriWithNotes(info.SourceId)))
      {
        request.Method = "PUT";
        request.ContentType = "application/xml; charset=\"utf-8\"";
        // The writer must be closed before SendRequest so that the whole body is flushed into the
        // request stream.
        XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
        writer.WriteStartElement("LF", "entrylink", CrNs);
        writer.WriteAttributeString("xmlns", "D", null, DavNs);

        writer.WriteElementString("linkto", CrNs, info.TargetId.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString("linktypeid", CrNs, info.EntryLinkTypeId.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(info.Description))
        {
          writer.WriteElementString("comment", CrNs, info.Description);
        }

        writer.WriteEndElement();
        writer.Close();

        using (var response = session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }
        }
      }
    }

    internal static EntryLinkInfo Create(HttpUrl uri, EntryLinkInfo info, Session session)
    {
      using (HttpRequest request = session.CreateRequest(uri))
      {
        request.Method = "XLINK";
        request.ContentType = "application/xml; charset=\"utf-8\"";
        request.Headers.Add("Overwrite", "F");

        XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
        writer.WriteStartElement("LF", "linkoperations", CrNs);
        writer.WriteAttributeString("xmlns", "D", null, DavNs);
        writer.WriteStartElement("add", CrNs);
        // In an add operation the description is an attribute of the add element, while
        // UpdateRequest sends it as a child comment element.
        if (!string.IsNullOrEmpty(info.Description))
        {
          writer.WriteAttributeString("comment", info.Description);
        }
        writer.WriteElementString("linktypeid", CrNs, info.EntryLinkTypeId.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString("linkto", CrNs, info.TargetId.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Close();

        using (var response = session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }
        }

        // The caller's info object is returned as it was passed in, because nothing is read from
        // the response body.
        return info;
      }
    }

    /// <summary>
    /// UpdateRequest passes the source entry id here, and the notes=1 query is added to that
    /// entry's URI.
    /// </summary>
    internal static HttpUrl GetUriWithNotes(int linkId)
    {
      HttpUrl uri = Entry.GetUri(linkId);
      uri.InsertQuery("notes", "1");
      return uri;
    }

    /// <summary>
    /// Sends an xlink:remove request for the specified link.
    /// </summary>
    internal static void SendDeleteRequest(int sourceId, int entryTypeId, int targetId, Session session)
    {
      using (var request = session.CreateRequest(Entry.GetUri(sourceId)))
      {
        request.Method = "XLINK";
        request.ContentType = "application/xml; charset=\"utf-8\"";

        // The body holds one remove element with the link type and target, and the source entry is
        // identified by the request URI.
        var writer = XmlWriter.Create(request.GetRequestStream());
        writer.WriteStartElement("LF", "linkoperations", CrNs);
        writer.WriteStartElement("remove", CrNs);
        writer.WriteElementString("linktypeid", CrNs, entryTypeId.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString("linkto", CrNs, targetId.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Close();

        using (var response = session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }
        }
      }
    }

    internal static EntryLinkCollection GetEntryLinksByEntry(HttpUrl url, Session session)
    {
       // The links query is added to the given url object itself, as in GetUriWithNotes, and both
       // public callers build that url fresh from Entry.GetUri.
       url.InsertQuery("links", "src_cdest");
      using (var request = session.CreateRequest(url))
      {
        request.Method = "GET";
        using (var response = session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }

          // A content length that is not above zero, including an empty body, is reported as
          // malformed rather than returned as an empty collection.
          if (response.ContentLength > 0)
          {
            var coll = new List<EntryLinkInfo>();
            var reader = XmlUtil.GetStdReader(response.GetResponseStream());
            EntryLinkInfo info;
            // Each pass either moves to the next entrylink or, when none is left, lets Skip run at
            // end of file so that the loop finishes.
            while (!reader.EOF)
            {
              if (reader.ReadToFollowing("entrylink", CrNs))
              {
                info = new EntryLinkInfo();
                // This steps from the entrylink start tag onto its first child, and the whitespace
                // after it is skipped.
                reader.Read();
                while (!reader.EOF && reader.NodeType == XmlNodeType.Whitespace) reader.Read();
                // Known child elements may come in any order, and the ReadElementContent calls
                // move past each element's end tag. The first node that is not a known CR element,
                // usually the entrylink end tag, ends the loop.
                while (true)
                {
                  if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "id")
                  {
                    info.SourceId = reader.ReadElementContentAsInt();
                  }
                  else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "linktypeid")
                  {
                    info.EntryLinkTypeId = reader.ReadElementContentAsInt();
                  }
                  else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "linkto")
                  {
                    info.TargetId = reader.ReadElementContentAsInt();
                  }
                  else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "comment")
                  {
                    // This moves into the comment's content. When the node reached there has no
                    // value, continue examines that node again without setting a description.
                    reader.Read();
                    while (!reader.EOF && reader.NodeType == XmlNodeType.Whitespace) reader.Read();
                    if (!reader.HasValue) continue;
                    info.description_ = reader.ReadString();
                    // ReadString stops on the comment end tag, which is consumed here so that the
                    // next check sees the following sibling.
                    if (reader.NodeType == XmlNodeType.EndElement) reader.Read();
                  }
                  else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "srcpath")
                  {
                    info.SourcePath = ProtocolUtil.ToUserPath(reader.ReadElementContentAsString());
                  }
                  else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CrNs && reader.LocalName == "tgtpath")
                  {
                    info.TargetPath = ProtocolUtil.ToUserPath(reader.ReadString());
                  }
                  else
                  {
                    break;
                  }
                  while (!reader.EOF && reader.NodeType == XmlNodeType.Whitespace) reader.Read();
                }

                // Each missing path costs one extra Entry.GetEntryInfo call to the server, so a
                // list of n links can issue up to 2n lookups.
                if (string.IsNullOrEmpty(info.SourcePath))
                {
                  info.SourcePath = Entry.GetEntryInfo(info.SourceId, session).Path;
                }
                if (string.IsNullOrEmpty(info.TargetPath))
                {
                  info.TargetPath = Entry.GetEntryInfo(info.TargetId, session).Path;
                }
                coll.Add(info);
              }
              else
              {
                reader.Skip();
              }
            }
            // Links are returned in the order their entrylink elements appear in the response.
            return new EntryLinkCollection(coll);
          }
          else
          {
            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
          }
        }
      }
    }
  }
}
