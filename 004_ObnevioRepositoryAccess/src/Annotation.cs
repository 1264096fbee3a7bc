/*
 * Retrieves, saves, moves and deletes document page annotations over HTTP. The public getters
 * build an entry URL with `ann=all` and `l=0` (plus a page selector when needed) and pass it to
 * `GetFromServer`. `GetFromServer` sends a GET and parses the response XML with
 * `RetrieveAnnotation` and `CreateAnnotationWithType`; the getters then stamp each result with the
 * entry ID, page data and session. The internal save, move and delete helpers take a prepared URL
 * and lock tokens, sending each token in an `If` header. When annotations are created,
 * `SendSaveRequest` numbers them with temporary IDs, and `RetrieveAnnotationId` uses those numbers
 * to copy the server-assigned IDs back.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Security.AccessControl;


using Obnevio.HttpClient;
using Resources = Obnevio.RepositoryAccess.Properties.Resources;

namespace Obnevio.RepositoryAccess
{
    #region Annotation Class
    /// <summary>
    /// Class for interacting with document annotations.
    /// </summary>
    public static class Annotation
    {
        /// <summary>
        /// Get the annotation information of an annotation item. 
        /// </summary>
        /// <param name="entryId">Entry ID of the document where the annotation item located.</param>
        /// <param name="pageNumber">Page number of the page where the annotation item located.</param>
        /// <param name="itemId">ID of the requested annotation item.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Annotation information of the annotation item.</returns>
        public static AnnotationBase GetInfo(int entryId, int pageNumber, int itemId, Session session)
        {
            // Entry ID, page number and item ID all count from 1, so zero or negative values are
            // rejected before any request is built.
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");
            if (pageNumber < 1)
                throw new ArgumentOutOfRangeException("pageNumber");
            if (itemId < 1)
                throw new ArgumentOutOfRangeException("itemId");

            if (session == null)
                throw new ArgumentNullException("session");


            // The whole page is requested (`ann=all` with `pg`), and `GetFromServer` then picks
            // out the single item locally.
            HttpUrl url = Entry.GetUri(entryId);
            url.InsertQuery("ann", "all");
            url.InsertQuery("pg", pageNumber);
            url.InsertQuery("l", 0);

            // Throws `ObjectNotFoundException` when no annotation on the page carries `itemId`.
            AnnotationBase anno = GetFromServer(url, itemId, session);

            // Only the entry ID and session are attached here; the page ID stays whatever was
            // parsed, unlike the page-ID overload below.
            anno.EntryId = entryId;
            anno.mySession = session;

            return anno;
        }

        /// <summary>
        /// Get the annotation information of an annotation item. 
        /// </summary>
        /// <param name="entryId">Entry ID of the document where the annotation item located.</param>
        /// <param name="pageId">Page ID of the fixed page where the annotation item located.</param>
        /// <param name="itemId">ID of the requested annotation.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Annotation information of the annotation item.</returns>
        public static AnnotationBase GetInfo(int entryId, long pageId, int itemId, Session session)
        {
           	// Same checks as the page-number overload, but the page is identified by its page ID
           	// and sent as `pgid`.
           	if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");
            if (pageId < 1)
                throw new ArgumentOutOfRangeException("pageId");
            if (itemId < 1)
                throw new ArgumentOutOfRangeException("itemId");

            if (session == null)
                throw new ArgumentNullException("session");


            HttpUrl url = Entry.GetUri(entryId);
            url.InsertQuery("ann", "all");
            url.InsertQuery("pgid", pageId);
            url.InsertQuery("l", 0);

            AnnotationBase anno = GetFromServer(url, itemId, session);
            // The caller's page ID overwrites the parsed value, so the result always reports the
            // page it was requested by.
            anno.PageId = pageId;
            anno.EntryId = entryId;

            anno.mySession = session;

            return anno;
        }

        /// <summary>
        /// Get all annotation items in a page.
        /// </summary>
        /// <param name="entryId">Entry ID of the document where the annotation items located.</param>
        /// <param name="pageNumber">Page number of the page where the annotation items located.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Collection of all annotation items in the fixed page.</returns>
        public static ICollection<AnnotationBase> GetForPage(int entryId, int pageNumber, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");
            // `int.MaxValue` is also rejected, so accepted page numbers run from 1 to
            // `int.MaxValue - 1`.
            if (pageNumber < 1 || pageNumber > int.MaxValue -1)
                throw new ArgumentOutOfRangeException("pageNumber");

            if (session == null)
                throw new ArgumentNullException("session");

            // A separate request fetches the page info first, because its page ID is stamped onto
            // every annotation that is kept.
            PageInfo page = Document.GetPageInfo(entryId, pageNumber, session);

            HttpUrl url = Entry.GetUri(entryId);
            url.InsertQuery("pg", pageNumber);
            url.InsertQuery("ann", "all");
            url.InsertQuery("l", 0);

            // Even though the URL names the page, the results are filtered again below by page
            // number.
            ICollection<AnnotationBase> col = GetFromServer(url, session);

            // The capacity of 8 is only an initial size; the list grows as needed.
            List<AnnotationBase> subCol = new List<AnnotationBase>(8);

            foreach (AnnotationBase anno in col)
            {
                // An annotation parsed with page number 0 is adopted into the requested page. For
                // example, with `pageNumber` 3, an item with `PageNumber` 0 becomes 3 and is kept,
                // while an item with `PageNumber` 5 is dropped.
                if (anno.PageNumber == 0)
                {
                    anno.PageNumber = pageNumber;
                }

                if (anno.PageNumber == pageNumber)
                {
                    anno.PageId = page.PageId;
                    anno.EntryId = entryId;
                    anno.mySession = session;
                    subCol.Add(anno);
                }
            }
            return subCol;
        }

        /// <summary>
        /// Gets all annotation items in a page.
        /// </summary>
        /// <param name="entryId">Entry ID of the document where the annotation items located.</param>
        /// <param name="pageId">Page ID of the fixed page where the annotation items located.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Collection of the all annotation items in the fixed page.</returns>
        public static ICollection<AnnotationBase> GetForPage(int entryId, long pageId, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");
            if (pageId < 1)
                throw new ArgumentOutOfRangeException("pageId");

            if (session == null)
                throw new ArgumentNullException("session");

            // Here the page info supplies the page number that the filter below compares against.
            PageInfo page = Document.GetPageInfo(entryId, pageId, session);

            HttpUrl url = Entry.GetUri(entryId);
            url.InsertQuery("pgid", pageId);
            url.InsertQuery("ann", "all");
            url.InsertQuery("l", 0);

            ICollection<AnnotationBase> col = GetFromServer(url, session);

            List<AnnotationBase> subCol = new List<AnnotationBase>(8);

            foreach (AnnotationBase anno in col)
            {
                // The same zero rule applies, using the page number looked up from `pageId`.
                if (anno.PageNumber == 0)
                {
                    anno.PageNumber = page.PageNumber;
                }

                if (anno.PageNumber == page.PageNumber)
                {
                    anno.EntryId = entryId;
                    anno.PageId = pageId;
                    anno.mySession = session;
                    subCol.Add(anno);
                }
            }
            return subCol;
        }

        /// <summary>
        /// Gets all annotation items in a document.
        /// </summary>
        /// <param name="entryId">Entry ID of the document where the annotation items located.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Collection of all annotation items in the document.</returns>
        public static ICollection<AnnotationBase> GetForDocument(int entryId, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            // No page parameter is added, so every annotation in the document comes back; nothing
            // is filtered and page fields stay as parsed.
            HttpUrl url = Entry.GetUri(entryId);
            url.InsertQuery("ann", "all");
            url.InsertQuery("l", 0);

            ICollection<AnnotationBase> col = GetFromServer(url, session);
            
            // The returned collection is the same list that was parsed, with only the entry ID and
            // session set on each item.
            foreach (AnnotationBase anno in col)
            {
                anno.EntryId = entryId;
                anno.mySession = session;
            }
            return col;
        }

        /// <summary>
        /// Sends a GET to the prepared URL. Any status other than 200 OK is turned into an
        /// exception by `ProtocolUtil.DecodeError`; otherwise all annotations in the body are
        /// parsed.
        /// </summary>
        internal static ICollection<AnnotationBase> GetFromServer(HttpUrl url, Session session)
        {
            ICollection<AnnotationBase> col = null;

            using (HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "GET";

                using (HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);

                    // The reader is closed explicitly after parsing; the response and request are
                    // disposed by their `using` blocks.
                    XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());

                    col = RetrieveAnnotation(reader, session);
                    reader.Close();
                }
            }
            return col;
        }

        /// <summary>
        /// Scans the full page list without stopping at a match, so if two items share `itemId` the
        /// last one wins.
        /// </summary>
        internal static AnnotationBase GetFromServer(HttpUrl url, int itemId, Session session)
        {
            ICollection<AnnotationBase> col = GetFromServer(url, session);
            AnnotationBase anno = null;

            foreach (AnnotationBase tempAnno in col)
            {
                if (tempAnno.ItemId == itemId)
                {
                    anno = tempAnno;
                }
            }

            if (anno == null)
                throw new ObjectNotFoundException(ErrorCodes.AnnotationNotFound);

            return anno;
        }

        /// <summary>
        /// Modifies `url` in place. A create adds `op=createann` and is later sent as POST; an
        /// update adds `ann=mult` and `l=0` and is sent as PUT. Both carry `pgid`.
        /// </summary>
        internal static void SaveToServer(HttpUrl url, long pageid, IEnumerable<AnnotationBase> col, string lockToken, bool created, Session session)
        {
            url.InsertQuery("pgid", pageid);

            if (created)
            {
                url.InsertQuery("op", "createann");
            }
            else
            {
                url.InsertQuery("ann", "mult");
                url.InsertQuery("l", 0);
            }

            SendSaveRequest(url, col, lockToken, created, session);
        }

        /// <summary>
        /// Wraps a single annotation in a one-item list and reuses the collection overload.
        /// </summary>
        internal static void SaveToServer(HttpUrl url, long pageid, AnnotationBase info, string lockToken, bool created, Session session)
        {
            List<AnnotationBase> col = new List<AnnotationBase>();
            col.Add(info);
            SaveToServer(url, pageid, col, lockToken, created, session);
        }

        /// <summary>
        /// Writes every annotation into one `LF:annotations` element. The body must be complete and
        /// closed before `SendRequest` is called.
        /// </summary>
        internal static void SendSaveRequest(HttpUrl url, IEnumerable<AnnotationBase> col, string lockToken, bool created, Session session)
        {
            using (HttpRequest req = session.CreateRequest(url))
            {
                if (created)
                {
                    req.Method = "POST";
                }
                else
                {
                    req.Method = "PUT";
                }


                // A null or empty lock token simply omits the `If` header.
                if (!string.IsNullOrEmpty(lockToken))
                {
                    req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
                }

                req.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());

                writer.WriteStartElement("LF", "annotations", "http://obnevio.com/namespaces/cr/");

                // Temporary IDs start at 1 and follow enumeration order, so three annotations get
                // 1, 2 and 3. A response element carrying `tempid` 2 then updates the second
                // annotation.
                Dictionary<int, AnnotationBase> idDic = new Dictionary<int, AnnotationBase>(8);

                int tempid = 1;
                foreach (AnnotationBase anno in col)
                {
                    idDic.Add(tempid, anno);
                    // Each annotation serializes itself, receiving its temporary ID and the
                    // session's `LFVersion`.
                    anno.ToXml(writer, tempid, session.LFVersion);
                    tempid += 1;
                }
                writer.WriteEndElement();
                writer.Close();


                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Both 200 OK and 201 Created count as success.
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK && resp.StatusCode != System.Net.HttpStatusCode.Created)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }

                    // Only create responses are parsed for new IDs; on an update the `ItemId`
                    // values are left unchanged.
                    if (created)
                    {
                        XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                        RetrieveAnnotationId(reader, idDic);
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the annotation addressed by `url` to `targetPage`. The target page ID and entry ID
        /// go in `X-LF-PageID` and `X-LF-ID` headers, and the new item ID is read back from the
        /// response's `X-LF-ID` header.
        /// </summary>
        internal static int MoveAnnotation(HttpUrl url, PageInfo targetPage, int srcEntryId, string sourceLock, string destLock, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "MOVE";
                req.Headers.Add("X-LF-PageID", targetPage.PageId.ToString(CultureInfo.InvariantCulture));
                req.Headers.Add("X-LF-ID", targetPage.EntryId.ToString(CultureInfo.InvariantCulture));

                string ifHeader = "";
                // For a move across entries, each lock token is preceded by its entry path. With
                // source 12, target 40 and both locks present, the header is `</+LF/entry/12> `
                // plus the untagged source token, a space, then `</+LF/entry/40> ` plus the
                // untagged destination token.
                if (targetPage.EntryId != srcEntryId)
                {
                    if (!string.IsNullOrEmpty(sourceLock))
                    {
                        ifHeader += "</+LF/entry/" + srcEntryId.ToString(CultureInfo.InvariantCulture) + "> " + ProtocolUtil.GetUntaggedIfToken(sourceLock) + " ";
                    }
                    if (!string.IsNullOrEmpty(destLock))
                    {
                        ifHeader += "</+LF/entry/" + targetPage.EntryId.ToString(CultureInfo.InvariantCulture) + "> " + ProtocolUtil.GetUntaggedIfToken(destLock);
                    }
                }
                else if (!string.IsNullOrEmpty(sourceLock))
                {
                    // Within one entry only a single untagged token is sent, and the source lock
                    // takes precedence over the destination lock.
                    ifHeader += ProtocolUtil.GetUntaggedIfToken(sourceLock);
                }
                else if (!string.IsNullOrEmpty(destLock))
                {
                    ifHeader += ProtocolUtil.GetUntaggedIfToken(destLock);
                }

                // When neither lock is given, no `If` header is sent.
                if (!string.IsNullOrEmpty(ifHeader))
                {
                    req.Headers.Add("If", ifHeader);
                }

                using (HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);

                    // A missing `X-LF-ID` header raises `MalformedDataException`, and non-numeric
                    // text makes `int.Parse` throw.
                    string strId = resp.GetResponseHeader("X-LF-ID");
                    if (strId == null)
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                    return int.Parse(strId, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Sends a DELETE to the prepared URL with an optional untagged lock token; only 200 OK is
        /// accepted.
        /// </summary>
        internal static void DeleteFromServer(HttpUrl url, string lockToken, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "DELETE";

                if(!string.IsNullOrEmpty(lockToken))
                {
                    req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
                }

                using (HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        /// <summary>
        /// Walks every node to the end of the reader. For each `ann` element in the namespace it
        /// reads the `tempid` and `id` attributes and writes `id` into the matching annotation's
        /// `ItemId`.
        /// </summary>
        internal static void RetrieveAnnotationId(XmlReader reader, IDictionary<int, AnnotationBase> dic)
        {
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "ann" && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    // -1 marks an absent `tempid`, and such elements are skipped. An absent `id`
                    // leaves 0, which would be written to the matching annotation.
                    int tempid = -1;
                    int id = 0;
                    AnnotationBase anno;

                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.LocalName == "tempid")
                        {
                            tempid = XmlConvert.ToInt32(reader.Value);
                        }
                        else if (reader.LocalName == "id")
                        {
                            id = XmlConvert.ToInt32(reader.Value);
                        }
                    }

                    anno = null;
                    if (tempid != -1)
                    {
                        // A `tempid` that is not in the dictionary is ignored without error.
                        if (dic.TryGetValue(tempid, out anno))
                        {
                            anno.ItemId = id;
                        }
                    }
                }
                // Advances to the next node, which works whether the reader sits on the element or
                // on one of its attributes.
                reader.Read();
            }
        }

        /// <summary>
        /// `ReadToFollowing` jumps to each `ann` element, whose `anntype` attribute selects the
        /// subclass before `FromXml` reads the rest. A non-integer `anntype` makes `XmlConvert`
        /// throw.
        /// </summary>
        internal static ICollection<AnnotationBase> RetrieveAnnotation(XmlReader reader, Session session)
        {
            List<AnnotationBase> col = new List<AnnotationBase>(8);

            while (!reader.EOF)
            {
                // Parsing stops cleanly when no further `ann` element follows.
                if (!reader.ReadToFollowing("ann", "http://obnevio.com/namespaces/cr/"))
                {
                    break;
                }

                int type = XmlConvert.ToInt32(reader.GetAttribute("anntype"));

                AnnotationBase anno = CreateAnnotationWithType((AnnotationType)type);
                // The session is attached before `FromXml` runs on the new annotation.
                anno.mySession = session;
                anno.FromXml(reader);

                col.Add(anno);
            }
            return col;
        }

        /// <summary>
        /// Maps each type to its concrete subclass. Any value without a case, including numbers
        /// outside the enum, throws `NotSupportedException`.
        /// </summary>
        internal static AnnotationBase CreateAnnotationWithType(AnnotationType type)
        {
            AnnotationBase anno = null;
            switch (type)
            {
                case AnnotationType.Attachment:
                    anno = new AttachmentAnnotation();
                    break;
                case AnnotationType.Bitmap:
                    anno = new BitmapAnnotation();
                    break;
                case AnnotationType.Callout:
                    anno = new CalloutAnnotation();
                    break;
                case AnnotationType.FreeHand:
                    anno = new FreeHandAnnotation();
                    break;
                case AnnotationType.Highlight:
                    anno = new HighlightAnnotation();
                    break;
                case AnnotationType.Line:
                    anno = new LineAnnotation();
                    break;
                case AnnotationType.Note:
                    anno = new NoteAnnotation();
                    break;
                case AnnotationType.Polyline:
                    anno = new PolylineAnnotation();
                    break;
                case AnnotationType.Rectangle:
                    anno = new RectangleAnnotation();
                    break;
                case AnnotationType.Redaction:
                    anno = new RedactionAnnotation();
                    break;
                case AnnotationType.Stamp:
                    anno = new StampAnnotation();
                    break;
                case AnnotationType.Strikeout:
                    anno = new StrikeoutAnnotation();
                    break;
                case AnnotationType.TextBox:
                    anno = new TextBoxAnnotation();
                    break;
                case AnnotationType.Underline:
                    anno = new UnderlineAnnotation();
                    break;
                default:
                    throw new System.NotSupportedException(Resources.EIC_ANNOTATION_INVALID_TYPE);
            }
            return anno;
        }
    }
    #endregion
}
