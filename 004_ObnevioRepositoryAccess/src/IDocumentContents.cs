/*
 * Public read contract over one document: its pages, thumbnails, field values, annotations,
 * signatures, statistics, edoc and alternates, plus signing and getting the latest version.
 */
using System.Collections.Generic;
namespace Obnevio.RepositoryAccess
{
    public interface IDocumentContents
    {
        AlternateEdoc GetAlternateEdoc(string altEdocName);

        AlternateEdocReader GetAlternateEdocs();

        ICollection<AnnotationBase> GetAnnotations();

        object GetFieldValue(string fieldName);

        FieldValueCollection GetFieldValues();

        string GetLocalName();

        byte[] GetManifest();

        /// <summary>
        /// This overload of GetManifest also takes a sequence of signatures.
        /// </summary>
        byte[] GetManifest(IEnumerable<DocumentSignatureInfo> targetSigs);

        PageInfo GetPageInfo(int pageNum);

        PageInfoReader GetPageInfos();

        /// <summary>
        /// GetPageInfos and GetThumbnails each accept either a PageRange or a PageSet to choose
        /// pages.
        /// </summary>
        PageInfoReader GetPageInfos(PageRange pageRange);

        PageInfoReader GetPageInfos(PageSet pageSet);

        DocumentSignatureInfoCollection GetSignatures();

        DocumentStatistics GetStatistics();

        ThumbnailReader GetThumbnails(PageSet pages);

        ThumbnailReader GetThumbnails(PageRange pageRange);

        ITokenSubstitutionContext GetTokenSubstitutionContext();

        /// <summary>
        /// The MIME type comes back through the out parameter together with the stream.
        /// </summary>
        ObnevioReadStream ReadEdoc(out string mimeType);

        void Sign(DocumentSignatureInfo signature);

        /// <summary>
        /// The result is another IDocumentContents, so calls can be chained on it.
        /// </summary>
        IDocumentContents GetLatestVersion();

    }
}
