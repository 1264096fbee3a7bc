using System;
using System.Collections.Generic;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    using XR = Properties.Resources;

    /// <summary>
    /// Reports the differences between two versions of a document entry.
    /// </summary>
    /// <remarks>
    /// This class contains summary information about how two versions of a document
    /// entry differ from each other, such as that the number of pages differ
    /// or that the document's annotations have changed.  To identify the versions
    /// of the document, use the <see cref="EntryId"/>, <see cref="Version1"/>, and
    /// <see cref="Version2"/> properties.
    /// </remarks>
    public sealed class DocumentDifferenceReport
    {
        /// <summary>
        /// Parsed report values keyed by element local name. It may be null when the second
        /// constructor is given null; every getter then returns 0 or false.
        /// </summary>
        Dictionary<string, string> props;

        /// <summary>
        /// Fetches from the server at once, so the constructor itself throws on a non-OK status or
        /// a malformed response.
        /// </summary>
        internal DocumentDifferenceReport(int entryId, int version1, int version2, Session session)
        {
            EntryId = entryId;
            Version1 = version1;
            Version2 = version2;
            Session = session;
            GetFromServer();
        }

        /// <summary>
        /// Builds the report from attributes already received, with no server call; both version
        /// numbers are set to the same single version.
        /// </summary>
        internal DocumentDifferenceReport(Dictionary<string,string> attrs, int entryId, int version, Session session)
        {
            props = attrs;
            EntryId = entryId;
            Version1 = Version2 = version;
            Session = session;
        }

        /// <summary>
        /// The session to be used by the object.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// The entry of the changed document.
        /// </summary>
        /// <remarks>
        /// This property represents the current entry number of the document
        /// containing the changed versions.  Note that this property does not
        /// represent the entry number of the document as of the versions being
        /// compared.  This property will always return the current entry number.
        /// </remarks>
        public int EntryId { get; private set; }

        /// <summary>
        /// The first version being compared.
        /// </summary>
        /// <remarks>
        /// This property is a one-based identifier of a version of the entry.
        /// Some APIs accept a value of zero to indicate the current version.
        /// Because this object retrieves information about particular versions,
        /// this value must be greater than zero.
        /// </remarks>
        public int Version1 { get; private set; }

        /// <summary>
        /// The second version being compared.
        /// </summary>
        /// <remarks>
        /// This property is a one-based identifier of a version of the entry.
        /// Some APIs accept a value of zero to indicate the current version.
        /// Because this object retrieves information about particular versions,
        /// this value must be greater than zero.
        /// </remarks>
        public int Version2 { get; private set; }

        /// <summary>
        /// The number of pages added between the two versions.
        /// </summary>
        public int PagesAdded { get { return GetInt("pages-added"); } }

        /// <summary>
        /// The number of pages deleted between the two versions.
        /// </summary>
        public int PagesDeleted { get { return GetInt("pages-del"); } }

        /// <summary>
        /// The number of pages that changed their image data.
        /// </summary>
        /// <remarks>
        /// In Obnevio, every electronic document has an ordered list of one or
        /// more pages.  From the user's perspective, every page has an image and
        /// (optionally) text; however, a page on the server stores image data and
        /// text data as separate sub-objects.  This property counts the number of
        /// pages for which the image portion differs from one version to another.
        /// </remarks>
        public int ImagePageChangedCount { get { return GetInt("pages-img-changed"); } }

        /// <summary>
        /// The number of pages that changed their text data.
        /// </summary>
        /// <remarks>
        /// In Obnevio, every electronic document has an ordered list of one or
        /// more pages.  From the user's perspective, every page has an image and
        /// (optionally) text; however, a page on the server stores image data and
        /// text data as separate sub-objects.  This property counts the number of
        /// pages for which the text portion differs from one version to another.
        /// </remarks>
        public int TextPageChangedCount { get { return GetInt("pages-txt-changed"); } }

        /// <summary>
        /// Whether the EDOC sub-object differs between the two versions.
        /// </summary>
        /// <remarks>
        /// An EDOC sub-object of a document version stores raw information about the
        /// contents of a document, such as the original document (Word or Excel file),
        /// The file format of the original document is identified as text, image, or
        /// unknown.  This property returns true when at least one of the above items
        /// has changed between the versions being compared.
        /// </remarks>
        public bool EdocChanged { get { return GetBoolean("edoc-changed"); } }

        /// <summary>
        /// Whether one or more alternate EDOC sub-objects differ between the two versions.
        /// </summary>
        /// <remarks>
        /// An EDOC sub-object of a document version stores raw information about the
        /// contents of a document, such as the original document (Word or Excel file),
        /// The file format of the original document is identified as text, image, or
        /// unknown.  An alternate EDOC object can store an alternate representation
        /// of a document, such as a rendition.  This property returns true when at
        /// least one of the non-default EDOC objects has changed between the versions
        /// being compared.
        /// </remarks>
        public bool AlternateEdocsChanged { get { return GetBoolean("altedoc-changed"); } }

        /// <summary>
        /// The number of fields added between the two versions.
        /// </summary>
        public int FieldAddedCount { get { return GetInt("fields-added"); } }

        /// <summary>
        /// The number of fields deleted between the two versions.
        /// </summary>
        public int FieldDeletedCount { get { return GetInt("fields-del"); } }

        /// <summary>
        /// The number of fields changed between the two versions.
        /// </summary>
        public int FieldChangedCount { get { return GetInt("fields-changed"); } }

        /// <summary>
        /// Whether the template appended to the document, if any, has changed.
        /// </summary>
        public bool TemplateChanged { get { return GetBoolean("template-changed"); } }

        /// <summary>
        /// The number of document and page annotations added between the two versions.
        /// </summary>
        /// <remarks>
        /// This property does not include the document-and-page annotations of pages
        /// added between the versions being compared.  For example, the implicit redact
        /// of a newly-added page will not be counted.  The <see cref="PagesAdded"/>
        /// property returns this information.
        /// </remarks>
        public int AnnotationAddedCount { get { return GetInt("anns-added", "pg-anns-added"); } }

        /// <summary>
        /// The number of document and page annotations deleted between the two versions.
        /// </summary>
        /// <remarks>
        /// This property does not include the document-and-page annotations of pages
        /// deleted between the versions being compared.  For example, the implicit
        /// redact of a deleted page will not be counted.  The <see cref="PagesDeleted"/>
        /// property returns this information.
        /// </remarks>
        public int AnnotationDeletedCount { get { return GetInt("anns-deleted", "pg-anns-deleted"); } }

        /// <summary>
        /// The number of document and page annotations changed between the two versions.
        /// </summary>
        public int AnnotationChangedCount { get { return GetInt("anns-changed", "pg-anns-changed"); } }

        /// <summary>
        /// Generates a difference report for one document page.
        /// </summary>
        /// <param name="pageNumber">The page number within the current version.</param>
        /// <returns>The difference report.</returns>
        public PageDifferenceReport GetPageDifference(int pageNumber)
        {
            // A new page report is built on every call and nothing is cached; the page number
            // refers to the current version, not to Version1 or Version2.
            return new PageDifferenceReport(EntryId, pageNumber, Version1, Version2, Session);
        }

        /// <summary>
        /// Every element in the CR namespace after the docversiondiff start becomes an entry,
        /// nested ones included. A repeated local name makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        void GetFromServer()
        {
            using (HttpRequest req = Session.CreateRequest(GetUri()))
            using (HttpResponse res = Session.SendRequest(req))
            {
                if (res.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(res);

                XmlReader reader = XmlUtil.GetStdReader(res.GetResponseStream());
                // Without the docversiondiff element the response counts as malformed, and no
                // partial report is kept.
                if (!reader.ReadToFollowing("docversiondiff", XmlUtil.LfNamespace))
                    throw new MalformedDataException(XR.EIC_BAD_RESPONSE);

                props = new Dictionary<string, string>();
                // The loop runs to the end of the stream, not just to the end of the
                // docversiondiff element.
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                        props.Add(reader.LocalName, reader.ReadString());
            }
        }

        /// <summary>
        /// A missing key or a null map reads as false rather than throwing.
        /// </summary>
        bool GetBoolean(string propName)
        {
            string val;
            return props != null 
                && props.TryGetValue(propName, out val)
                && XmlUtil.ToBoolean(val);
        }

        /// <summary>
        /// A missing key reads as 0. A present but non-numeric or out-of-range value makes
        /// XmlConvert throw FormatException or OverflowException.
        /// </summary>
        int GetInt(string propName)
        {
            string val;
            if (props != null && props.TryGetValue(propName, out val))
                return XmlConvert.ToInt32(val);
            return 0;
        }

        /// <summary>
        /// The second name is consulted only when the first key is absent. A first value of "0"
        /// still wins. Example: with no anns-added and pg-anns-added "3", the result is 3.
        /// </summary>
        int GetInt(string firstChoiceProp, string secondChoiceProp)
        {
            string val;
            if (props != null && props.TryGetValue(firstChoiceProp, out val))
                return XmlConvert.ToInt32(val);

            if (props != null && props.TryGetValue(secondChoiceProp, out val))
                return XmlConvert.ToInt32(val);

            return 0;
        }

        HttpUrl GetUri()
        {
            // Only a positive EntryId is accepted. The versions are passed through unchecked, so a
            // zero reaches the server as sent.
            if (EntryId <= 0)
                throw new InvalidOperationException(XR.EIC_NOT_IDENTIFIED);

            // Example: entry 42 comparing versions 1 and 3 gives path /+LF/versiondiff/42 with
            // query values v1=1 and v2=3.
            HttpUrl url = new HttpUrl("/+LF/versiondiff");
            url.AddPathComponent(EntryId);
            url.InsertQuery("v1", Version1);
            url.InsertQuery("v2", Version2);
            return url;
        }
    }
}
