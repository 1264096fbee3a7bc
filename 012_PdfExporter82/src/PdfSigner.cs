/*
 * Base for signers that read an exported PDF from one stream and write a signed copy to another;
 * static factories return a PKCS12Signer or WindowsCertSigner.
 */
namespace PdfExporter82
{
    using System.IO;

    public abstract class PdfSigner
    {
        public string SignatureReason;
        public string SignatureLocation;

        /// <summary>
        /// The exporter calls this after any encryption step and keeps destinationFile's contents
        /// as the result.
        /// </summary>
        public abstract void Sign(Stream sourceFile, Stream destinationFile);

        public static PdfSigner GetPKCS12Signer(Stream keystoreStream, string password)
        {
            return new PKCS12Signer(keystoreStream, password);
        }

        public static PdfSigner GetWinCertSigner()
        {
            return new WindowsCertSigner();
        }
    }
}
