namespace Obnevio.RepositoryAccess {
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.IO;
   using System.Net;
   using System.Text;
   using System.Xml;
   using Obnevio.HttpClient;

   //--------------------------------------------------------------------------------------------
   // Document (Public static class)
   //--------------------------------------------------------------------------------------------
   /// <summary>
   /// A class containing static methods to operate with documents
   /// </summary>
   public static class Document {
      //------------------------------------------------------------------------
      // Create (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Create a new document under the given parent folder
      /// </summary>
      /// <param name="parentFolder">parent folder in which this document will be created</param>
      /// <param name="name">name of the new document</param>
      /// <param name="options">naming options. See <see cref="Obnevio.RepositoryAccess.EntryNameOption"/> class for details.</param>
      /// <param name="session">session object</param>
      /// <returns>new document's entry id</returns>
      public static int Create(FolderInfo parentFolder, string name, EntryNameOption options, Session session) {
         // check input
         if (parentFolder == null) {
            throw new ArgumentNullException("parentFolder");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // form the path for this new document
         string path = EntryPath.Make(parentFolder.Path, name);

         // use child entry location for query
         return Entry.MakeDocFolder(path, parentFolder.VolumeName, EntryType.Document, parentFolder.LockToken, options, session);
      }

      //------------------------------------------------------------------------
      // Create (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Create a new document under the given parent folder
      /// </summary>
      /// <param name="parentFolder">parent folder in which this document will be created</param>
      /// <param name="name">name of the new document</param>
      /// <param name="volumeName">the name of the volume for new folder</param>
      /// <param name="options">naming options. See <see cref="Obnevio.RepositoryAccess.EntryNameOption"/> class for details.</param>
      /// <param name="session">session object</param>
      /// <returns>new document's volume id</returns>
      public static int Create(FolderInfo parentFolder, string name, string volumeName, EntryNameOption options, Session session) {
         // check input
         if (parentFolder == null) {
            throw new ArgumentNullException("parentFolder");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // form the path for this new document
         string path = EntryPath.Make(parentFolder.Path, name);

         // Unlike the first overload, the caller's volume name replaces the parent's volume.
         return Entry.MakeDocFolder(path, volumeName, EntryType.Document, parentFolder.LockToken, options, session);
      }

      //------------------------------------------------------------------------
      // Create (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Create a new document under the given parent folder. If any of the parent(s) don't exist, they will be created.
      /// </summary>
      /// <param name="documentPath">full path of the document. If any ancestor doesn't exist, it will be created</param>
      /// <param name="volumeName">the name of the volume for new folder</param>
      /// <param name="options">naming options. See <see cref="Obnevio.RepositoryAccess.EntryNameOption"/> class for details.</param>
      /// <param name="session">session object</param>
      /// <returns>new document's volume id</returns>
      public static int Create(string documentPath, string volumeName, EntryNameOption options, Session session) {
         // check input
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // use repository location for query, since we don't have the parent folder information
         return Entry.MakeDocFolder(documentPath, volumeName, EntryType.Document, null, options, session);
      }

      //------------------------------------------------------------------------
      // CreatePersistentLock (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Place a persistent lock on a document so that only the owner 
      /// can update the document's content. The client must poll to 
      /// ensure the lock doesn’t time out.
      /// </summary>
      /// <param name="doc">document object</param>
      /// <param name="comment">lock comment</param>
      /// <param name="session">session object</param>
      /// <returns>a persistent lock</returns>
      public static PersistentLock CreatePersistentLock(DocumentInfo doc, string comment, Session session) {

         // check input
         if (doc == null) {
            throw new ArgumentNullException("doc");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // The session is checked here but not passed on. The lock call goes through the document
         // object's own session.
         return doc.LockPersistently(comment);
      }

      //------------------------------------------------------------------------
      // GetDocumentInfo (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get a document object given its repository path
      /// </summary>
      /// <param name="path">path name of the document in the repository</param>
      /// <param name="session">session object</param>
      /// <returns>newly created document object</returns>
      public static DocumentInfo GetDocumentInfo(string path, Session session) {
         // check input
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo info = new DocumentInfo(path, session);

         // Refresh(false) loads the entry's info right away, so a missing or inaccessible path
         // fails here rather than on first use.
         info.Refresh(false);

         return info;
      }

      //------------------------------------------------------------------------
      // GetDocumentInfo (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get a document object given the entry id of the document
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="session">session object</param>
      /// <returns>newly created document object</returns>
      public static DocumentInfo GetDocumentInfo(int entryId, Session session) {
         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo info = new DocumentInfo(entryId, session);

         info.Refresh(false);

         return info;
      }

      //------------------------------------------------------------------------
      // GetDocumentInfo (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the document object of the document under the parent folder with 
      /// the given name. The caller needs to know the document can be opened 
      /// for contribute first.
      /// </summary>
      /// <param name="parentFolder">parent folder that contains the desired document</param>
      /// <param name="docName">the name of the desired document in the parent folder</param>
      /// <param name="session">session object</param>
      /// <returns>the document object of interest</returns>
      public static DocumentInfo GetDocumentInfo(FolderInfo parentFolder, string docName, Session session) {
         // check input
         if (parentFolder == null) {
            throw new ArgumentNullException("parentFolder");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo info = new DocumentInfo(EntryPath.Make(parentFolder.Path, docName), session);

         info.Refresh(false);

         return info;
      }

      //------------------------------------------------------------------------
      // GetPersistentLock (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Retrieves information about a persistent lock on a document
      /// </summary>
      /// <param name="entryId">entry id of a document</param>
      /// <param name="session">session object</param>
      /// <returns>a persistent lock object with information filled in</returns>
      public static PersistentLock GetPersistentLock(int entryId, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         } else if (session == null) {
            throw new ArgumentNullException("session");
         }

         PersistentLock pLock = new PersistentLock(entryId, session);
         // Loading right away makes a missing lock fail when this call is made.
         pLock.Refresh(false);

         return pLock;
      }

      //------------------------------------------------------------------------
      // TryGetVersionGroup (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the version group object given an entry id. If the entry 
      /// doesn't belong to any version group, return null.
      /// </summary>
      /// <param name="entryId">entry id</param>
      /// <param name="session">session object</param>
      /// <returns>the version group object of the entry</returns>
      public static VersionGroup TryGetVersionGroup(int entryId, Session session) {
         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo info = new DocumentInfo(entryId, session);

         // No Refresh is done first. Only the version-group lookup contacts the server.
         return info.TryGetVersionGroup();
      }

      //------------------------------------------------------------------------
      // Index (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Queue a repository document for indexing with the repository’s 
      /// text indexing engine.
      /// </summary>
      /// <remarks>
      /// The request does not mean that the document has been indexed 
      /// when returning from this call. There is a limit on the number 
      /// of documents that can be queued in a single request. So, before 
      /// sending the request, check the queue status to ensure it won’t 
      /// be rejected due to the queue size problems.
      /// </remarks>
      /// <param name="session">session object</param>
      /// <param name="entryId">entry id of the document to index</param>
      public static void Index(int entryId, Session session) {
         // check inputs
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // No Refresh is done. Only the index request is sent, and it queues the document; it does
         // not mean indexing is finished.
         DocumentInfo doc = new DocumentInfo(entryId, session);

         // reuse the implementation
         doc.Index();
      }

      //------------------------------------------------------------------------
      // ReadEdoc (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read the native electronic document. This method returns a stream object for 
      /// read and a content type string. The returned stream is read-only.
      /// </summary>
      /// <param name="entryId">the entry id of the document</param>
      /// <param name="contentType">content type of the electronic document</param>
      /// <param name="session">session object</param>
      /// <returns>a read-only stream for the electronic document.</returns>
      public static ObnevioReadStream ReadEdoc(int entryId, out string contentType, Session session) {
         // check input
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // entryId is not range-checked here, so values below 1 go straight to DocumentInfo.
         DocumentInfo doc = new DocumentInfo(entryId, session);

         return doc.ReadEdoc(out contentType);
      }

      //------------------------------------------------------------------------
      // ReadEdocRange (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read a subrange of the native electronic document. This method returns a stream object for 
      /// read and a content type string. The returned stream is read-only.
      /// </summary>
      /// <param name="entryId">the entry id of the document</param>
      /// <param name="byteRange">range of bytes to be read</param>
      /// <param name="contentType">content type of the electronic document</param>
      /// <param name="session">session object</param>
      /// <returns>a read-only stream for the electronic document.</returns>
      public static ObnevioReadStream ReadEdocRange(int entryId, StreamRange byteRange, out string contentType, Session session) {

         // check input
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo doc = new DocumentInfo(entryId, session);

         return doc.ReadEdoc(byteRange, out contentType);
      }

      //------------------------------------------------------------------------
      // GetPageInfo (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get information about the given document page.
      /// </summary>
      /// <remarks>
      /// The caller needs to construct a page object given the page number 
      /// first and then use this method to retrieve information about the 
      /// page it just constructed.
      /// </remarks>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number</param>
      /// <param name="session">session</param>
      /// <returns>information about the given page and wraps it in a page info object.</returns>
      public static PageInfo GetPageInfo(int entryId, int pageNum, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         // The upper bound rejects Int32.MaxValue. Page numbers run from 1 to Int32.MaxValue - 1.
         if (pageNum < 1 || pageNum > Int32.MaxValue - 1) {
            throw new ArgumentOutOfRangeException("pageNum");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // use page collection to fill in the info of page object
         PageSet pgSet = new PageSet();

         pgSet.AddPage(pageNum);

         // The set holds exactly one page, so at most the first item returned is used.
         PageInfoReader reader = new PageInfoReader(entryId, 0, pgSet, session);

         PageInfo page = null;

         if (reader.Read()) {
            page = reader.Item;
         }

         // The reader is closed before the not-found check, so the connection is released even
         // when the page is missing.
         reader.Close();

         // throw exception if the page info is not found
         if (page == null) {
            // This is reached when the server returned no info for the requested page number. If
            // Read or Item throws, Close is skipped.
            throw new ObnevioRepositoryException(ErrorCodes.PageNotFound);
         }

         return page;
      }

      //------------------------------------------------------------------------
      // GetPageInfo (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get information about a document page with a given page id.
      /// </summary>
      /// <remarks>
      /// This method can be useful when the caller needs to query page information of an invalid page.
      /// </remarks>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageId">page id</param>
      /// <param name="session">session</param>
      /// <returns>information about the given page and wraps it in a page info object.</returns>
      internal static PageInfo GetPageInfo(int entryId, long pageId, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageId < 1) {
            throw new ArgumentOutOfRangeException("pageId");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         PageInfo page = new PageInfo(entryId, pageId, session);
         page.Refresh(false);

         return page;
      }

      //------------------------------------------------------------------------
      // GetPageInfos (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get information about document pages in the repository. This method 
      /// returns a page info reader that behaves like a map of pages with 
      /// keys being page numbers and values page info objects, and the caller can 
      /// retrieve page info easily following the DataReader model.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="session">session object</param>
      /// <returns>all page info of the document.</returns>
      public static PageInfoReader GetPageInfos(int entryId, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // page collection = null, get all page info of this document
         return new PageInfoReader(entryId, 0, (PageSet)null, session);
      }

      //------------------------------------------------------------------------
      // GetPageInfos (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get information about document pages in the repository. This method 
      /// returns a page info reader that behaves like a map of pages with 
      /// keys being page numbers and values page info objects, and the caller can 
      /// retrieve page info easily following the DataReader model.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageRange">range of pages of interest</param>
      /// <param name="session">session object</param>
      /// <returns>page infos of the given range of the document.</returns>
      public static PageInfoReader GetPageInfos(int entryId, PageRange pageRange, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageRange == null) {
            throw new ArgumentNullException("pageRange");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         PageSet pgSet = new PageSet();

         // The whole range is copied into a new set, so later changes to pageRange do not affect
         // the reader.
         pgSet.AddRange(pageRange);

         return new PageInfoReader(entryId, 0, pgSet, session);
      }


      //------------------------------------------------------------------------
      // GetPageInfos (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get information about document pages in the repository. This method 
      /// returns a page info reader that behaves like a map of pages with 
      /// keys being page numbers and values page info objects, and the caller can 
      /// retrieve page info easily following the DataReader model.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageSet">the collection of pages of interest</param>
      /// <param name="session">session object</param>
      /// <returns>page infos of the given collection of pages of the document.</returns>
      public static PageInfoReader GetPageInfos(int entryId, PageSet pageSet, Session session) {

         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageSet == null) {
            throw new ArgumentNullException("pageSet");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         return new PageInfoReader(entryId, 0, pageSet, session);
      }

      //------------------------------------------------------------------------
      // ReadLocationsPagePart (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read locations (word information) of a given page.  The locations are returned as a 
      /// WordLocationsReader.  The WordLocationsReader can be enumerated through like a 
      /// WordsReader, but has additional methods to retrieve the bounding box and text of each
      /// position found.
      /// </summary>
      /// <remarks>
      /// Each word read from the stream should be a fully bounded run of keystrokes separated 
      /// by non-printing characters or graphics.
      /// </remarks>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a word location reader</returns>
      public static WordLocationsReader ReadLocationsPagePart(int entryId, int pageNum, Session session) {
         // Argument checks are done by ReadPagePart. The reader wraps the HTTP stream and should
         // be closed by the caller.
         ObnevioReadStream stream = ReadPagePart(entryId, pageNum, PagePart.Locations, session);
         return new WordLocationsReader(stream);
      }

      //------------------------------------------------------------------------
      // ReadTextPagePart (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read the text content of a given page.  The text is returned as a stream reader.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a stream reader enables text access on the text page part</returns>
      public static StreamReader ReadTextPagePart(int entryId, int pageNum, Session session) {
         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageNum < 1 || pageNum > Int32.MaxValue - 1) {
            throw new ArgumentOutOfRangeException("pageNum");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         HttpUrl uri = Entry.GetUri(entryId);
         uri.InsertQuery("pg", pageNum);
         uri.InsertQuery("ppart", PagePartToString(PagePart.Text));
         ObnevioReadStream stream = new ObnevioReadStream(uri, session);
         // Encoding.Unicode is UTF-16LE, the same charset that PagePartToContentType declares for
         // text parts. The reader takes over the stream, so disposing the reader also closes the
         // HTTP stream.
         return new StreamReader(stream, Encoding.Unicode);
      }

      //------------------------------------------------------------------------
      // ReadTextPagePartAsWords (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read the words of a given page.  The words are returned as a WordsReader.  The 
      /// WordsReader can be enumerated through like a TextReader but has an additional 
      /// method that can return a collection of words at a time.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a words reader</returns>
      public static WordsReader ReadTextPagePartAsWords(int entryId, int pageNum, Session session) {
         StreamReader textReader = ReadTextPagePart(entryId, pageNum, session);
         return new WordsReader(textReader);
      }

      //------------------------------------------------------------------------
      // ReadThumbnailPagePart (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read thumbnail image of a given page.  The thumbnail is returned as a Thumbnail object.  
      /// The Thumbnail object provides a SavePNG method to easily save the thumbnail as a PNG file.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document.</param>
      /// <param name="session">session object</param>
      /// <returns>a Thumbnail object with the page's thumbnail information.</returns>
      public static Thumbnail ReadThumbnailPagePart(int entryId, int pageNum, Session session) {
         // Arguments are validated by ReadPagePart before the thumbnail wraps the stream.
         ObnevioReadStream stream = ReadPagePart(entryId, pageNum, PagePart.Thumbnail, session);
         return new Thumbnail(entryId, pageNum, stream);
      }

      //------------------------------------------------------------------------
      // ReadPagePart (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read a page part of the given document, which can be the thumbnail, text and locations
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document.</param>
      /// <param name="pagePart">which page part of the page is interesting?</param>
      /// <param name="session">session object	</param>
      /// <returns>a stream object for read.</returns>
      public static ObnevioReadStream ReadPagePart(int entryId, int pageNum, PagePart pagePart, Session session) {
         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageNum < 1 || pageNum > Int32.MaxValue - 1) {
            throw new ArgumentOutOfRangeException("pageNum");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         HttpUrl uri = Entry.GetUri(entryId);
         uri.InsertQuery("pg", pageNum);
         uri.InsertQuery("ppart", PagePartToString(pagePart));

         return new ObnevioReadStream(uri, session);
      }

      //------------------------------------------------------------------------
      // ReadPagePartRange (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Read a page part of the given document, which can be the thumbnail, text and locations
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="pageNum">page number of the document.</param>
      /// <param name="pagePart">which page part of the page is interesting?</param>
      /// <param name="byteRange">range of bytes to be read</param>
      /// <param name="session">session object	</param>
      /// <returns>a stream object for read.</returns>
      public static ObnevioReadStream ReadPagePartRange(int entryId, int pageNum, PagePart pagePart, StreamRange byteRange, Session session) {
         // check input
         if (entryId < 1) {
            throw new ArgumentOutOfRangeException("entryId");
         }

         if (pageNum < 1 || pageNum > Int32.MaxValue - 1) {
            throw new ArgumentOutOfRangeException("pageNum");
         }

         if (session == null) {
            throw new ArgumentNullException("session");
         }

         HttpUrl uri = Entry.GetUri(entryId);
         uri.InsertQuery("pg", pageNum);
         uri.InsertQuery("ppart", PagePartToString(pagePart));

         // byteRange is passed to the stream. RangeToString turns an invalid range into an empty
         // header, which reads the whole part.
         return new ObnevioReadStream(uri, byteRange, session);
      }

      //------------------------------------------------------------------------
      // GetTagWatermarks (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the tag watermarks that are applied to the given document.
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a tag watermark collection object that can be used to enumerate tag watermarks </returns>
      public static TagWatermarkCollection GetTagWatermarks(int entryId, Session session) {
         // Neither entryId nor session is validated here, so checks depend on DocumentInfo.
         DocumentInfo doc = new DocumentInfo(entryId, session);

         return doc.GetTagWatermarks();
      }

      //------------------------------------------------------------------------
      // GetAlternateEdoc (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Given an entry id and name, look up an alternate electronic document
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="altEdocName">alternate electronic document name</param>
      /// <param name="session">session object</param>
      /// <returns>an alternate electronic document object</returns>
      public static AlternateEdoc GetAlternateEdoc(int entryId, string altEdocName, Session session) {
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         // Version 0 selects the current alternate edoc, which is fetched through XREPORT in
         // GetAlternateEdocFromServer.
         AlternateEdoc doc = new AlternateEdoc(entryId, altEdocName, 0, session);

         doc.Refresh(false);

         return doc;
      }

      //------------------------------------------------------------------------
      // VerifyChecksums (Public static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Verify the checksums for the document
      /// </summary>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a checksum report object</returns>
      public static DocumentChecksumReport VerifyChecksums(int entryId, Session session) {
         if (session == null) {
            throw new ArgumentNullException("session");
         }

         DocumentInfo doc = new DocumentInfo(entryId, session);
         // The report is built from an unrefreshed document object. Verification is done by the
         // report.
         return new DocumentChecksumReport(doc);
      }

      #region HTTP requests
      //------------------------------------------------------------------------
      // GetFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get page information from server
      /// </summary>
      /// <param name="url">http url to the page info</param>
      /// <param name="pg">page info object</param>
      /// <param name="session">session object</param>
      internal static void GetFromServer(HttpUrl url, PageInfo pg, Session session) {
         using (HttpRequest req = session.CreateRequest(url)) {
            req.Method = "XREPORT";
            // This protocol header advertises the report and list versions the client accepts. The
            // same value is used for the alternate edoc XREPORT.
            req.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
            using (HttpResponse resp = session.SendRequest(req)) {
               // check for error response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // parse response to update the contents in page
               XmlReader reader = XmlUtil.GetStdReader(new ReportReader(resp.GetResponseStream()));

               pg.FromXml(reader);
            }
         }
      }


      //------------------------------------------------------------------------
      // GetVersionHistory (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the version history from server (sending a PROPFIND request to server). The history is 
      /// indicated by the URI param, pointing at a document.
      /// </summary>
      /// <param name="url">uri to the source document</param>
      /// <param name="entryId">entry id of the document</param>
      /// <param name="session">session object</param>
      /// <returns>a version history object.</returns>
      internal static VersionHistory GetVersionHistory(HttpUrl url, int entryId, Session session) {
         List<DocumentVersion> versionList = new List<DocumentVersion>(8);

         using (HttpRequest req = session.CreateRequest(url)) {
            // GET /+LF/repository/path/docname?op=docversions&mydepth=1
            // PROPFIND /+LF/entry/id
            // Depth: 0
            // Content-Type: text/xml; charset="utf-8"

            //<?xml version="1.0" encoding="utf-8" ?>
            //<D:propfind xmlns:D="DAV:">
            //  <D:prop>
            //    <D:version-set />
            //  </D:prop>
            //</D:propfind>
            req.Method = "PROPFIND";
            // The request body has to be fully written and the writer closed before SendRequest.
            // Closing the writer flushes the XML into the request stream.
            req.ContentType = "application/xml; charset=\"utf-8\"";
            req.Headers.Add("Depth", "0");
            XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
            writer.WriteStartElement("D", "propfind", XmlUtil.DavNamespace);
            // This declares the LF namespace prefix on the root, so the server's reply elements in
            // that namespace match the request.
            writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
            writer.WriteStartElement("prop", XmlUtil.DavNamespace);
            writer.WriteElementString("version-set", XmlUtil.DavNamespace, "");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Close();

            // send PROPFIND request and save HTTP response
            using (HttpResponse resp = session.SendRequest(req)) {
               // check for error response
               if (resp.StatusCode != (HttpStatusCode)207) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // parse response to retrieve the history array
               XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
               if (!reader.ReadToFollowing("response", XmlUtil.DavNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               if (!reader.ReadToFollowing("prop", XmlUtil.DavNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               // An empty or missing version-set element yields an empty history, not an error.
               if (reader.ReadToFollowing("version-set", XmlUtil.DavNamespace) && !reader.IsEmptyElement) {
                  while (reader.Read()) {
                     // The loop stops at the closing version-set element, so docversion elements
                     // outside the set are ignored.
                     if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "version-set" && reader.NamespaceURI == XmlUtil.DavNamespace) {
                        break;
                     } else if (reader.LocalName == "docversion" && reader.NamespaceURI == XmlUtil.LfNamespace) {
                        // Version 0 is a placeholder. FromXml fills the real values from the
                        // current element.
                        DocumentVersion doc = new DocumentVersion(entryId, 0, session);

                        doc.FromXml(reader);

                        versionList.Add(doc);
                     }
                  }
               }
            }
         }

         VersionHistory history = new VersionHistory(versionList);

         return history;
      }


      //------------------------------------------------------------------------
      // SendVersionControl (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Send a request to server via http for version control (check out or undo check out)
      /// </summary>
      /// <param name="url">uri to the source document</param>
      /// <param name="method">checkin or undo check out? </param>
      /// <param name="lockToken">lock token needed to actually carry out this operation. Please see PersistentLock</param>
      /// <param name="session">session object</param>
      /// <returns>a version number indicating the version of the new document.</returns>
      internal static int SendVersionControl(HttpUrl url, string method, string lockToken, Session session) {
         int newVersion = 0;

         using (HttpRequest req = session.CreateRequest(url)) {

            // GET /+LF/repository/path/docname?op=checkout
            // CHECKOUT /+LF/entry/id
            // If: token

            req.Method = method;
            // The If header is sent only when a lock token is supplied. Without one, the server
            // decides whether the document is locked.
            if (!string.IsNullOrEmpty(lockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);

                  // parse response to get the version number of the newly created document
               } else if (resp.Headers.ContainsKey(ProtocolUtil.HTTP_LOCATION)) {
                  newVersion = Document.ReadVersionFromHref(resp.Headers[ProtocolUtil.HTTP_LOCATION]);
               }
            }
         }

         return newVersion;
      }


      //------------------------------------------------------------------------
      // SendCheckInRequest (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Check a document into repository and convert it to a non-current version. Need to have valid check out token.
      /// </summary>
      /// <param name="url">uri to the source document</param>
      /// <param name="keepCheckout">does the caller want to maintain the checkout status after this check in operation?</param>
      /// <param name="session">session object</param>
      /// <returns>the version number of this checked in document</returns>
      internal static int SendCheckInRequest(HttpUrl url, bool keepCheckout, Session session) {
         int version = 0;

         using(HttpRequest req = session.CreateRequest(url)) {

         
            // (by default keep-checkout = false)
            // GET /+LF/repository/path/docname?op=checkin
            // CHECKIN /+LF/entry/id
            // Body:
            //  <?xml version="1.0" encoding="utf-8" ?>
            //  <D:checkin xmlns:D="DAV:">
            //    <D:keep-checked-out>"1"</D:keep-checked-out>
            //  </D:checkin>
            // CONTENT_TYPE text/xml; charset="utf-8"

            req.Method = "CHECKIN";

            // Without keepCheckout the CHECKIN body is empty, and the server's default is to
            // release the checkout.
            if (keepCheckout) {
               req.ContentType = "application/xml; charset=\"utf-8\"";
               XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
               writer.WriteStartElement("D", "checkin", XmlUtil.DavNamespace);
               writer.WriteElementString("D", "keep-checked-out", XmlUtil.DavNamespace, "1");
               writer.WriteEndElement();
               writer.Close();
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               } else if(resp.Headers.ContainsKey(ProtocolUtil.HTTP_LOCATION)) {
                  version = ReadVersionFromHref(resp.Headers[ProtocolUtil.HTTP_LOCATION]);
               }
            }
         }

         return version;
      }

      //------------------------------------------------------------------------
      // GetTagWatermarksFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the tag watermarks for the given document.
      /// </summary>
      /// <param name="url">http url to the tag watermarks of the document</param>
      /// <param name="session">session object</param>
      /// <returns>tag watermarks for the document</returns>
      internal static TagWatermarkCollection GetTagWatermarksFromServer(HttpUrl url, Session session) {
         List<TagWatermark> collection = new List<TagWatermark>(8);

         using (HttpRequest req = session.CreateRequest(url)) {

            // GET /+LF/repository/path/docname?op=getmarks
            // GET /+LF/entry/id?op=getmarks
            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // parse out the xml response
               XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());

               // A response without a tags element is malformed. A tags element with no tag
               // children gives an empty collection.
               if (!reader.ReadToFollowing("tags", XmlUtil.LfNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               while (reader.ReadToFollowing("tag", XmlUtil.LfNamespace)) {
                  collection.Add(TagWatermark.FromXml(reader));
               }
            }
         }

         return new TagWatermarkCollection(collection);
      }

      //------------------------------------------------------------------------
      // GetAlternateEdocFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the alternate electronic document object from server (sending  
      /// a GET alternate electronic document request to server)
      /// </summary>
      /// <param name="url">http url to the source document's alternate electronic document </param>
      /// <param name="alterEdoc">alternate electronic document object</param>
      /// <param name="session">session object</param>
      internal static void GetAlternateEdocFromServer(HttpUrl url, AlternateEdoc alterEdoc, Session session) {
         using (HttpRequest req = session.CreateRequest(url)) {
            // sample code for getting alternate elec_docs
            // GET /+LF/repository/path/docname?op=altedocs
            // GET /vlr/entry/docid?op=altedocs
            //
            // sample code for getting an alternate elec_doc at specified version    
            //PROPFIND /+LF/entry/id?v=#
            //Depth: 0
            //Content-Type: text/xml; charset="utf-8"
            //Content-Length: 160
            
            //<?xml version="1.0" encoding="utf-8" ?>
            //<D:propfind xmlns:D="DAV:">
            //  <D:prop>
            //    <D:alt-edoc 
            //      LF:name="test">
            //    </D:alt-edoc>
            //  </D:prop>
            //</D:propfind>

            if (alterEdoc.Version > 0) {
               req.Method = "PROPFIND";
            } else {
               req.Method = "XREPORT";
               req.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != (HttpStatusCode)207) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // find info for this alternate electronic documennt
               XmlReader reader = null;

               if (alterEdoc.Version > 0) {
                  reader = XmlUtil.GetStdReader(resp.GetResponseStream());
               } else {
                  reader = XmlUtil.GetStdReader(new ReportReader(resp.GetResponseStream()));
               }

               // Only the first altedoc element in the response is read.
               if (!reader.ReadToFollowing("altedoc", XmlUtil.LfNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               // update the information of this alternate electronic document from XML
               alterEdoc.FromXml(reader);
               reader.Close();
            }

            // XREPORT /+LF/entry/id
            // X-LF-Protocol: report=3,2,1;lst=6,5,4,3,2,1
            // Content-Type: text/xml; charset="utf-8"
            
            //<?xml version="1.0" encoding="utf-8" ?> 
            //  <LF:report xmlns:D="DAV:"> 
            //    <LF:query> 
            //      <LF:alt-edocs> 
            //      </LF:alt-edocs> 
            //    </LF:query> 
            //  </LF:report>
         }
      }

      //------------------------------------------------------------------------
      // CreateAlternateEdocToServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Send a create or replace document request to server
      /// </summary>
      /// <param name="doc">alternate electronic document object</param>
      /// <param name="session">session object</param>
      internal static void CreateAlternateEdocToServer(AlternateEdoc doc, Session session) {
         // POST /+LF/entry/207?op=altedoc&name=test2
         // Depth: 0

         using (HttpRequest req = session.CreateRequest(doc.GetUri())) {

            req.Method = "POST";
            if (!string.IsNullOrEmpty(doc.LockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(doc.LockToken));
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.Created) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // DeleteAltEdocFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Delete an alternate electronic document
      /// </summary>
      /// <param name="url">http url to the alternate electronic document</param>
      /// <param name="lockToken">lock token needed to carry out the delete operation</param>
      /// <param name="session">session object</param>
      internal static void DeleteAltEdocFromServer(HttpUrl url, string lockToken, Session session) {
         using (HttpRequest req = session.CreateRequest(url)) {
            // sample code for deleting alternate electronic document
            // PUT /+LF/altedoc/id/test
            // X-LF-DeleteAltElec: T

            req.Method = "PUT";
            // A PUT with this flag deletes the alternate edoc instead of uploading content, so no
            // request body is written.
            req.Headers.Add("X-LF-DeleteAltElec", "T");
            if (!string.IsNullOrEmpty(lockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            }
            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // DeleteEdocFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Delete the native electronic document (both the edoc and the electronic page parts)
      /// </summary>
      /// <param name="url">http url to the native electronic document</param>
      /// <param name="lockToken">lock token needed to carry out the delete operation</param>
      /// <param name="session">session object</param>
      internal static void DeleteEdocFromServer(HttpUrl url, string lockToken, Session session) {
         using (HttpRequest req = session.CreateRequest(url)) {
            // sample code for deleting native electronic document
            // PUT /+LF/entry/id/test
            // X-LF-DeleteElec: T

            req.Method = "PUT";
            // A PUT with this flag deletes the native edoc together with its electronic page
            // parts. No body is sent.
            req.Headers.Add("X-LF-DeleteElec", "T");
            if (!string.IsNullOrEmpty(lockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            }
            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // GetVersionGroupFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get the version group information using GET request
      /// </summary>
      /// <param name="url">http url to the source document</param>
      /// <param name="session">session object</param>
      /// <returns>the version group object of the doc</returns>
      internal static VersionGroup GetVersionGroupFromServer(HttpUrl url, Session session) {
         int versionGroupId = 0;

         // Example for creating a new version group by uploading a document
         // PUT /+LF/repository/path/doc-name?op=upload&ct=application/octet-stream&autovg=1
         // If-None-Match: *
         // Content-Type: application/octet-stream
         //
         // There is also a GET operation to create a version group
         // GET /+LF/repository/path/doc-name?op=makevg

         // send GET request and save HTTP response
         using (HttpRequest req = session.CreateRequest(url)) {
            req.Method = "GET";
            using (HttpResponse resp = session.SendRequest(req)) {
               // check for error response
               if (resp.StatusCode != HttpStatusCode.Created && resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // parse response to retrieve the version group id
               XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
               if (!reader.ReadToFollowing("vgroupid", XmlUtil.LfNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               versionGroupId = XmlConvert.ToInt32(reader.ReadString());
               reader.Close();
            }
         }

         // A vgroupid of 0 means the document is in no version group, and null is returned in that
         // case.
         return versionGroupId != 0 ? new VersionGroup(versionGroupId, session) : null;
      }

      //------------------------------------------------------------------------
      // RangeToString (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Turns a range object into string format, in the form of bytes=start-end (the format specified in RFC2616).
      /// If the start is not positive, using the start of the stream.
      /// If the end is not positive, using the last byte of the stream.  If in the start is not
      /// less than or equal to the end, an empty string will be returned.
      /// </summary>
      /// <param name="range">a StreamRange indicating the range of bytes to retrieve</param>
      /// <returns>the range in string format</returns>
      internal static string RangeToString(StreamRange range) {
         // Returns an empty string when both ends are negative or when Start is past End. An empty
         // result means no byte range is requested, so the caller gets the whole stream instead of
         // an error. Example: Start=10, End=5 gives "". Start=-1, End=-1 also gives "". Start=-1,
         // End=5 passes this check and gives "bytes=0-5".
         if ((range.Start < 0 && range.End < 0) || range.Start > range.End) {
            // indefintie range is invalid, however this shouldn't throw a exception since
            // this function will return the whole file rather than the ranged
            return "";
         }

         StringBuilder range_string = new StringBuilder("bytes=");

         // A zero or negative Start is written as 0, which is the first byte of the stream.
         // Example: Start=-3, End=99 gives "bytes=0-99".
         if (range.Start <= 0) {
            range_string.Append("0");
         } else {
            // Invariant culture keeps the number free of culture-specific digit grouping, which
            // would corrupt the header value.
            range_string.Append(range.Start.ToString((IFormatProvider)(CultureInfo.InvariantCulture)));
         }

         range_string.Append("-");

         // Zero or negative End leaves the upper bound empty, so the range runs to the last byte.
         // Example: Start=100, End=0 would already have returned "" above because Start > End.
         // Only Start <= End <= 0 with Start >= 0 reaches here with an open end, such as Start=0,
         // End=0 giving "bytes=0-".
         if (range.End > 0) {
            range_string.Append(range.End.ToString((IFormatProvider)(CultureInfo.InvariantCulture)));
         }
         // else nothing, else it implies the end

         return range_string.ToString();
      }

      //------------------------------------------------------------------------
      // GetPLockFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Retrieve the information for a persistent lock from the server
      /// </summary>
      /// <param name="uri">The repository URI to get the persistent lock from</param>
      /// <param name="session">The session to use to make the web service call</param>
      internal static PersistentLock GetPLockFromServer(HttpUrl uri, Session session) {
         PersistentLock pLock = null;
         using (HttpRequest req = session.CreateRequest(uri)) {
            req.Method = "GET";
            using (HttpResponse resp = session.SendRequest(req)) {
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               } else if (resp.ContentLength == 0) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());

               // The lock object is built only after a plock element is found. On success this
               // method never returns null.
               if (!reader.ReadToFollowing("plock", XmlUtil.LfNamespace)) {
                  throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
               }

               pLock = new PersistentLock(session);
               pLock.FromXml(reader);
            }
         }

         return pLock;
      }

      //------------------------------------------------------------------------
      // SendIndexRequest (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Send an index request to server
      /// </summary>
      /// <param name="url">http url to the document that needs to be indexed</param>
      /// <param name="session">session object</param>
      internal static void SendIndexRequest(HttpUrl url, Session session) {
         using (HttpRequest req = session.CreateRequest(url)) {
            req.Method = "POST";
            using (HttpResponse resp = session.SendRequest(req)) {
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // InsertPage (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Send a request to server to insert a page. 
      /// </summary>
      /// <param name="url">the url to the entry</param>
      /// <param name="pageNumber">page number of the page that the page will be inserted before. Can be one-greater-than-count if the page is to be appended</param>
      /// <param name="lockToken">lock token needed to carry out this operation</param>
      /// <param name="session">session object</param>
      /// <returns>the id of the inserted page</returns>
      internal static long InsertPage(HttpUrl url, int pageNumber, string lockToken, Session session) {

         // This adds query parameters to the caller's HttpUrl object itself. A caller that reuses
         // the same url for another request will carry these parameters along with it.
         url.InsertQuery("op", "insertpg");
         url.InsertQuery("pg", pageNumber);

         using (HttpRequest req = session.CreateRequest(url)) {
            req.Method = "POST";

            if (!string.IsNullOrEmpty(lockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.Created) {
                  throw ProtocolUtil.DecodeError(resp);
               }

               // Any failure status has already thrown, so the page id is read only from a Created
               // response. If the X-LF-PageID header is missing or not numeric, XmlConvert throws
               // here.
               return XmlConvert.ToInt64(resp.GetResponseHeader("X-LF-PageID"));
            }
         }
      }

      //------------------------------------------------------------------------
      // DeletePageFromServer (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Delete one or more pages in a document
      /// </summary>
      /// <param name="url">url to the document</param>
      /// <param name="set">the collection of pages of interest</param>
      /// <param name="lockToken">lock token needed to carry out this operation</param>
      /// <param name="session">session object</param>
      internal static void DeletePageFromServer(HttpUrl url, PageSet set, string lockToken, Session session) {

         // DELETE /+LF/entry/id?pg=#
         url.InsertQuery("pg", set.ToString());

         using (HttpRequest req = session.CreateRequest(url)) {
            req.Method = "XDELPAGE";
            if (!string.IsNullOrEmpty(lockToken)) {
               req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            }

            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.NoContent) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // SendCopyMovePageRequest (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Copy or move a document page to a different position in the same or a different document.
      /// </summary>
      /// <param name="srcUrl">url to the document in the repo to fetch the page</param>
      /// <param name="destUrl">url to the document in the repo to paste the page</param>
      /// <param name="srcEntryUrl">url portion of srcUrl</param>
      /// <param name="destEntryUrl">url portion of destUrl</param>
      /// <param name="method">move page or copy page ?</param>
      /// <param name="sourceLock">token for the source document lock</param>
      /// <param name="destLock">token for the destination document lock</param>
      /// <param name="copyAnnotations">should annotations be copied or moved with the document page?</param>
      /// <param name="session">session object</param>
      /// <remarks>
      /// source doc: page 6 from /doc1
      /// destination doc: after page 7 of /doc2
      /// MOVE /+LF/repository/doc1?pg=6
      /// Destination: /+LF/repository/doc2?pg=7
      /// </remarks>
      internal static void SendCopyMovePageRequest(HttpUrl srcUrl, HttpUrl destUrl, HttpUrl srcEntryUrl, HttpUrl destEntryUrl, string method, string sourceLock, string destLock, bool copyAnnotations, Session session) {
         using (HttpRequest req = session.CreateRequest(srcUrl)) {

            req.Method = method;

            // The destination URL goes in its own header. The source page is addressed by the
            // request URL.
            req.Headers.Add(ProtocolUtil.HTTP_DESTINATION, destUrl.ToUrlString());

            string ifTag = "";

            if (!string.IsNullOrEmpty(sourceLock)) {
               // When both tokens are present the header becomes "<srcEntry> token <destEntry>
               // token". Each token is tagged with the entry URL it belongs to, so the server can
               // match each lock to its own document. The trailing space after the source part
               // separates it from the destination part. If only the source token is set, the
               // header keeps that trailing space.
               ifTag += "<" + srcEntryUrl.ToString() + "> " + ProtocolUtil.GetUntaggedIfToken(sourceLock) + " ";
            }
            if (!string.IsNullOrEmpty(destLock)) {
               ifTag += "<" + destEntryUrl.ToString() + "> " + ProtocolUtil.GetUntaggedIfToken(destLock);
            }
            // The If header is sent only when at least one lock token was given. An empty string
            // here means neither document is locked.
            if (!string.IsNullOrEmpty(ifTag)) {
               req.Headers.Add("If", ifTag);
            }

            // X-LF-CopyAnn needs to be specified to indicate if annotations should be copied or moved
            if (method == "XCOPYPAGE" && !copyAnnotations) {
               req.Headers.Add("X-LF-CopyAnn", "F");
            }
            using (HttpResponse resp = session.SendRequest(req)) {
               // check response
               if (resp.StatusCode != HttpStatusCode.OK) {
                  throw ProtocolUtil.DecodeError(resp);
               }
            }
         }
      }

      //------------------------------------------------------------------------
      // PagePartToString (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Convert a page part type to a string
      /// </summary>
      /// <param name="part">The page part type</param>
      /// <returns>The string that corresponds to the given PagePart type.</returns>
      internal static string PagePartToString(PagePart part) {
         // These short codes are the ppart query values the server expects. Unknown enum values
         // throw instead of sending a bad request.
         switch (part) {
            case PagePart.Image:
               return "img";
            case PagePart.Text:
               return "txt";
            case PagePart.Locations:
               return "loc";
            case PagePart.Thumbnail:
               return "lft";
            default:
               throw new System.ArgumentException("Page Part is invalid.", "part");
         }
      }

      //------------------------------------------------------------------------
      // PagePartToContentType (Internal static method)
      //------------------------------------------------------------------------
      ///	<summary>
      /// Convert a page part type to a MIME content type.
      /// </summary>
      /// <param name="part">The PagePart to translate to a MIME content type</param>
      ///	<returns>A string representing the content type which corresponds to the given PagePart</returns>
      internal static string PagePartToContentType(PagePart part) {
         switch (part) {
            case PagePart.Image:
               return "application/octet-stream";
            case PagePart.Text:
               // Text page parts are UTF-16 little-endian. This matches the Encoding.Unicode
               // reader used in ReadTextPagePart.
               return "text/plain; charset=\"utf-16le\"";
            case PagePart.Locations:
               return "application/vnd.obnevio.loc";
            case PagePart.Thumbnail:
               return "application/vnd.obnevio.lft";
            default:
               throw new System.ArgumentException("Page Part is invalid.", "part");
         }
      }

      //------------------------------------------------------------------------
      // WriteTextPagePart (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Write a text page part for the given page.
      /// </summary>
      /// <param name="url">http url to the document</param>
      /// <param name="pageNum">the page number of the given page</param>
      /// <param name="lockToken">lock token needed to carry out the write operation</param>
      /// <param name="reference">object used to prevent certain unintended dynamic binding conflicts.</param>
      /// <param name="session">session object</param>
      /// <returns>a TextWriter object.  When the TextWriter is closed or disposed the document's text page part will be saved to the server.</returns>
      internal static TextWriter WriteTextPagePart(HttpUrl url, int pageNum, String lockToken, Object reference, Session session) {
         // Mutates the caller's url. The reference argument is not used in this method.
         url.InsertQuery("pg", pageNum);
         url.InsertQuery("ppart", PagePartToString(PagePart.Text));

         return new ObnevioTextWriteStream(url, PagePartToContentType(PagePart.Text), lockToken, session);
      }

      //------------------------------------------------------------------------
      // WritePagePart (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Write a single document page part.
      /// </summary>
      /// <remarks>
      /// To create a text page part use WriteTextPagePart().
      /// When the stream is closed or disposed, any updates made are committed to the server.
      /// </remarks>
      /// <param name="url">http url to the document</param>
      /// <param name="pageNum">the page number of the given page</param>
      /// <param name="pagePart">The page part</param>
      /// <param name="size">The size of the content that will be written</param>
      /// <param name="lockToken">lock token needed to carry out the write operation</param>
      /// <param name="session">session object</param>
      internal static Stream WritePagePart(HttpUrl url, int pageNum, PagePart pagePart, long size, string lockToken, Session session) {
         // Text page parts have to go through WriteTextPagePart, which returns a TextWriter rather
         // than a raw byte stream.
         if (pagePart == PagePart.Text) {
            throw new InvalidOperationException("Text pages don't support this operation.");
         }

         url.InsertQuery("pg", pageNum);
         url.InsertQuery("ppart", PagePartToString(pagePart));

         // The write stream is handed back to the caller. The server update happens only when the
         // caller closes or disposes it.
         return new ObnevioWriteStream(url, PagePartToContentType(pagePart), size, lockToken, session);
      }

      //------------------------------------------------------------------------
      // ReadVersionFromHref (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get version number from href returned by server from the document checkin operation
      /// </summary>
      /// <param name="href">webdav href</param>
      /// <returns>version number derived from the given webdav href</returns>
      internal static int ReadVersionFromHref(string href) {
         // The version is taken as the last '/'-separated segment of the href. Example:
         // ".../entry/207/3" yields 3. A trailing slash leaves an empty last segment, and
         // Int32.Parse throws FormatException on it. Any non-numeric last segment throws as well.
         string[] part = href.Split('/');

         // specify format string to guarantee a consistent outcome, which can't be 
         // guaranteed if we use Int32.Parse or Int32.TryParse without specifying 
         // format string, as the latter may accept a variety of formats. 
         // This problem came up when an older Japanese client using "comma" separator 
         // which doesn't work for the rest of Japanese client using "hyphen" as 
         // separator.
         return Int32.Parse(part[part.Length - 1], (IFormatProvider)(CultureInfo.InvariantCulture));
      }

      //------------------------------------------------------------------------
      // GetEntryUri (Internal static method)
      //------------------------------------------------------------------------
      /// <summary>
      /// Get entry uri with the given entry id
      /// </summary>
      /// <param name="entryId">entry id</param>
      /// <returns>URI consisting of the url-escaped relative path of the document (not including the server or port), and query parameters common to all document operations</returns>
      internal static HttpUrl GetEntryUri(int entryId) {
         // The entry id is formatted with invariant culture, so the path has no group separators.
         // Example: 207 gives "/+LF/entry/207".
         return new HttpUrl(string.Format((IFormatProvider)(CultureInfo.InvariantCulture), "/+LF/entry/{0}", entryId));
      }

      #endregion
   }
}
