/*
 * COM interface that exports a document or a document version either to a returned byte array or
 * to a file, with settings supplied through SetOptions.
 */
using System.Runtime.InteropServices;

using LFSO83Lib;


namespace PdfExporter83
{
    [GuidAttribute("A1A38B41-53BB-4e9e-8CFA-9B7E4CF17F07")]
    public interface IPdfExporter
    {
        byte[] ExportPages(ILFDocument doc);
        byte[] ExportVersionPages(ILFDocumentVersion version);

        void ExportPagesToFile(ILFDocument doc, string destFile);
        void ExportVersionPagesToFile(ILFDocumentVersion version, string destFile);

        void SetOptions(IExportOptions options);
    }
}
