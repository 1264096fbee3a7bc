using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;
using DocumentProcessor92;
using LFSO92Lib;

namespace PdfExporter92
{
	/// <summary>
	/// Defines how to export a PDF. Implements <see cref="IExportOptions"/>.
	/// </summary>
	[Guid("725385F7-DDA8-4A9E-9239-D453C87A4811")]
	public class ExportOptions : IExportOptions
	{
		/// <summary>
		/// Options for encrypting the exported PDF
		/// </summary>
		public IEncryptionOptions EncryptionOption;

		/// <summary>
		/// Describes options about redaction
		/// </summary>
		public RedactionOptions RedactionOption;

		/// <summary>
		/// Describes what annotations to export
		/// </summary>
		public AnnotationOptions AnnotationOption;

		/// <summary>
		/// Which conformance level of PDF to output
		/// </summary>
		public PdfConformances PdfConformance;

		/// <summary>
		/// A vector of 1-based page indexes to export
		/// </summary>
		/// <remarks>
		/// If the list is not null, only the indexed pages will be exported.
		/// </remarks>
		public List<int> PagesToExport;

		/// <summary>
		/// Pdf Signer to be used to sign the output PDF.
		/// </summary>
		public PdfSigner Signer = null;

		/// <summary>
		/// Which layers to export.
		/// </summary>
		/// <remarks>
		/// Defaults to DocumentLayers::All
		/// </remarks>
		public DocumentLayers Layers = DocumentLayers.All;

		/// <summary>
		/// Which metadata to export.
		/// </summary>
		/// <remarks>
		/// Defaults to MetadataOptions.All
		/// </remarks>
		public MetaDataOptions MetadataOptions = MetaDataOptions.All;

		/// <summary>
		/// The bit depth to export.
		/// </summary>
		/// <remarks>
		/// If -1, preserve the bit depth of the source image.
		/// </remarks>
		public int BitDepth = -1;

		/// <summary>
		/// If TRUE, PDF image will be individually compressed on PNG / RLE algorithm. 
		/// Otherwise, the whole image will be compress on Deflate. In certain rare cases, 
		/// the "lossless" artifact of certains artifact-free image compression won't be quite 
		/// preserve if used with Deflate, so you can use this option to achieve TRULY lossless compression.
		/// </summary>
		/// <remarks>
		/// Always set to TRUE, if you export PDF/A-1b
		/// </remarks>
		public bool Lossless = false;

		/// <summary>
		/// Specifies a temporary file to use while the export proceeds.
		/// </summary>
		/// <remarks>
		/// If NULL, export will proceed entirely in memory.
		/// </remarks>
		public string TempFile = null;

		/// <summary>
		/// Specify how text should be outputted when redaction is enabled and the file type does not support blackout
		/// </summary>
		/// <remarks>
		/// This option is ignored if the file type supports blackout garantuee.
		/// </remarks>
		public char cBlackout = 'X';

		/// <summary>
		/// Specify how text should be outputted when redaction is enabled and the file type does not support whiteout
		/// </summary>
		/// <remarks>
		/// This option is ignored if the file type supports whiteout garantuee.
		/// </remarks>
		public char cWhiteout = ' ';

		/// <summary>
		/// Set of watermarks to be added to the exported output
		/// </summary>
		public List<IWatermarkSpecification> Watermarks;

		/// <summary>
		/// Specify whether or not to create a one-pixel all white image for each empty page that appears in the export
		/// </summary>
		public bool CreateBlankImageOnEmptyPDF = false;

		/// <summary>
		/// Starts off as zero, but if the user sets it to non-zero, will use it as the pointer to a native callback function
		/// </summary>
		public PdfPageExportDelegate callbackDelegate = null;

		/// <summary>
		/// Starts off as zero, but if the user sets it to non-zero, will use it as a context for the callback function
		/// </summary>
		public IntPtr callbackContext = IntPtr.Zero;

		/// <summary>
		/// Starts off as zero, but if the user sets it to non-zero, will use it as the pointer to a native callback function
		/// </summary>
		public ChecksumMismatchDelegate checksumCallbackDelegate = null;

		/// <summary>
		/// Starts off as zero, but if the user sets it to non-zero, will use it as a context for the callback function
		/// </summary>
		public IntPtr checksumCallbackContext = IntPtr.Zero;
		
		public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption)
		{
			EncryptionOption = enc;
			RedactionOption = redactionOption;
		}

		public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption, AnnotationOptions annOption)
		{
			EncryptionOption = enc;
			RedactionOption = redactionOption;
			AnnotationOption = annOption;
		}

		/// <summary>
		/// This constructor assumes no redaction or encryption.
		/// </summary>
		public ExportOptions()
		{
		}

		public void SetPdfConformance(PdfConformances conformance)
		{
			PdfConformance = conformance;
			// PDF/A-1b always turns Lossless on. A later SetLossless(false) can still turn it off.
			if(conformance == PdfConformances.PDFA_1b)
				Lossless = true;
		}

		public void SetEncryptionOptions(IEncryptionOptions encryptOptions)
		{
			EncryptionOption = encryptOptions;
		}

		public void SetRedactionOption(RedactionOptions redactOptions)
		{
			RedactionOption = redactOptions;
		}

		public void SetLayers(DocumentLayers docLayers)
		{
			Layers = docLayers;
		}

		public void SetPagesToExport(List<int> Pages)
		{
			PagesToExport = Pages;
		}

		public void SetSigner(PdfSigner pdfSigner)
		{
			Signer = pdfSigner;
		}

		public void SetMetadataOptions(MetaDataOptions metaOptions)
		{
			MetadataOptions = metaOptions;
		}

		public void SetBitDepth(int depth)
		{
			BitDepth = depth;
		}

		public void SetLossless(bool isLossless)
		{
			Lossless = isLossless;
		}

		public void SetTempFile(string tempFile)
		{
			TempFile = tempFile;
		}

		public void SetTextBlackoutCharacters(char _cBlackout, char _cWhiteout)
		{
			cBlackout = _cBlackout;
			cWhiteout = _cWhiteout;
		}

		public void SetAnnotationOptions(AnnotationOptions annOptions)
		{
			AnnotationOption = annOptions;
		}

		public void AddWatermark(IWatermarkSpecification wm)
		{
			// Watermarks stays null until the first watermark is added.
			if(Watermarks == null)
				Watermarks = new List<IWatermarkSpecification>();
			Watermarks.Add(wm);
		}

		public void ClearWatermarks()
		{
			// This does nothing when no watermark was ever added.
			if(Watermarks != null)
				Watermarks.Clear();
		}
		
		public void SetPagesToExport(int[] Pages)
		{
			// The list is reused and cleared, not replaced, so a List passed in earlier through
			// the other overload is changed in place.
			if (PagesToExport == null)
				PagesToExport = new List<int>();
			else
				PagesToExport.Clear();

			int lower = Pages.GetLowerBound(0);
			int upper = Pages.GetUpperBound(0);

			for (int i = lower; i <= upper; ++i)
			{
				// Insert at i assumes a zero-based array. With a non-zero lower bound, Insert
				// throws once i is greater than the count.
				PagesToExport.Insert(i, (int) Pages[i]); 
			}
		}

		public void SetPdfPageExportDelegate(PdfPageExportDelegate callbackDelegate, IntPtr pContext)
		{
			this.callbackDelegate = callbackDelegate;
			this.callbackContext = pContext;
		}

		public void SetChecksumMismatchDelegate(ChecksumMismatchDelegate checksumCallbackDelegate, IntPtr pContext)
		{
			this.checksumCallbackDelegate = checksumCallbackDelegate;
			this.checksumCallbackContext = pContext;
		}
	}

	/// <summary>
	/// Defines how the resulting PDF is password-protected.
	/// </summary>
	[Guid("D1B8518C-4892-4672-A2D1-B55D3F5C8EED")]
	public class EncryptionOptions : IEncryptionOptions
	{
		/// <summary>
		/// Describes what operations are permitted once the resulting PDF has been password-protected.
		/// </summary>
		public PdfPermissions permissions;

		/// <summary>
		/// Password required to open the resulting PDF
		/// </summary>
		public string userPassword;

		/// <summary>
		/// Password required to change anything in the resulting PDF once it has been password-protected.
		/// </summary>
		public string ownerPassword;

		public EncryptionOptions()
		{
			permissions = PdfPermissions.All;
		}

		public EncryptionOptions(PdfPermissions perm, string userpw, string ownerpw)
		{
			permissions = perm;
			userPassword = userpw;
			ownerPassword = ownerpw;
		}

		public PdfPermissions GetPermissions()
		{
			return permissions;
		}

		public void SetPermissions(PdfPermissions perm)
		{
			permissions = perm;
		}

		public string GetUserPassword()
		{
			return userPassword;
		}

		public void SetUserPassword(string userpw)
		{
			userPassword = userpw;
		}

		public string GetOwnerPassword()
		{
			return ownerPassword;
		}

		public void SetOwnerPassword(string ownerpw)
		{
			ownerPassword = ownerpw;
		}
	}

	/// <summary>
	/// Used to pass callback interfaces to managed code.
	/// </summary>
	[Guid("6EE9AD92-4DC1-473B-AFBC-37B0472FAE7E")]
	[ComVisible(true)]
	public class PdfPageExportDelegateHelper : IPdfPageExportDelegateHelper
	{
		public PdfPageExportDelegate ExportCallbackWrapper(IntPtr funcPtr_in)
		{
			// The delegate wraps a native function pointer. The native code must keep that
			// function valid for as long as the delegate can be called.
			Delegate exportCallbackTemp = (Delegate) Marshal.GetDelegateForFunctionPointer(funcPtr_in,  typeof(PdfPageExportDelegate));
			return exportCallbackTemp as PdfPageExportDelegate;
		}

		public ChecksumMismatchDelegate ChecksumMismatchWrapper(IntPtr funcPtr_in)
		{
			Delegate checksumCallbackTemp = (Delegate) Marshal.GetDelegateForFunctionPointer(funcPtr_in,  typeof(ChecksumMismatchDelegate));
			return checksumCallbackTemp as ChecksumMismatchDelegate;
		}
	}

	/// <summary>
	/// Signs a PDF file
	/// </summary>
	public abstract class PdfSigner
	{
		/// <summary>
		/// Gets an instance of <see cref="PdfSigner"/> that will sign PDFs with the provided key and certificate chain.
		/// </summary>
		/// <param name="keystoreStream">Stream of the keystore (PKCS12) containing the certificates</param>
		/// <param name="password">Password for decrypting the keystore</param>
		public static PdfSigner GetPKCS12Signer(Stream keystoreStream, string password)
		{
			return new PKCS12Signer(keystoreStream, password);
		}

		/// <summary>
		/// Gets an instance of <see cref="PdfSigner"/> that will sign PDFs by using the certificate repository in the Windows registry.
		/// </summary>
		public static PdfSigner GetWinCertSigner()
		{
			return new WindowsCertSigner();
		}

		public abstract void Sign(Stream sourceFile, Stream destinationFile);
		
		/// <summary>
		/// The reason for signing
		/// </summary>
		public string SignatureReason;

		/// <summary>
		/// The location of the document
		/// </summary>
		public string SignatureLocation;
	}
	
	/// <summary>
	/// A PdfSigner that gets its certificates from a PKCS12 keystore
	/// </summary>
	class PKCS12Signer : PdfSigner
	{
		private Pkcs12Store m_store;

		public PKCS12Signer(Stream keystoreStream, string password)
		{
			// The password must not be null, because ToCharArray is called on it.
			this.m_store = new Pkcs12StoreBuilder().Build();
			this.m_store.Load(keystoreStream, password.ToCharArray());
		}

		public override void Sign(Stream sourceFile, Stream destinationFile)
		{
			PdfReader reader = new PdfReader(sourceFile);
			// A '\0' version keeps the source PDF header version.
			PdfStamper stamper = PdfStamper.CreateSignature(reader, destinationFile, '\0');
			PdfSignatureAppearance appearance = stamper.SignatureAppearance;
			
			string SignatureKeyAlias = null;

			// Aliases are scanned in store order until one holds a private key. If none does, the
			// last alias seen is still used, and the check below only catches an empty store.
			foreach (string key in m_store.Aliases)
			{
				SignatureKeyAlias = key;
				if (m_store.IsKeyEntry(SignatureKeyAlias))
					break;
			}

			if (SignatureKeyAlias == null)
				throw new Exception("Unable to find appropriate entry in key store");

			ICipherParameters SigningSignatureKey = m_store.GetKey(SignatureKeyAlias).Key;
			X509CertificateEntry[] Certificate = m_store.GetCertificateChain(SignatureKeyAlias);

			Org.BouncyCastle.X509.X509Certificate[] Certificates = new Org.BouncyCastle.X509.X509Certificate[Certificate.Length];
			for (int i = 0; i < Certificate.Length; ++i)
			{
				Certificates[i] = Certificate[i].Certificate;
			}

			appearance.SetCrypto(SigningSignatureKey, Certificates, null, PdfSignatureAppearance.SelfSigned);
			appearance.Reason = this.SignatureReason;
			appearance.Location = this.SignatureLocation;
			// A visible signature field named "sig" is placed on page 1.
			appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(10, 10, 250, 150), 1, "sig");
			stamper.Close();
		}
	}

	/// <summary>
	/// A PdfSigner that gets its certificates from the Windows' certificate repository
	/// </summary>
	class WindowsCertSigner : PdfSigner
	{
		public override void Sign(Stream sourceFile, Stream destinationFile)
		{
			X509Store store = new X509Store();
			store.Open(OpenFlags.ReadOnly);

			//For now, just use the first certificate in the store that has a private key.
			X509Certificate2 x509cert = null;
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (candidate.HasPrivateKey)
				{
					x509cert = candidate;
					break;
				}
			}

			if (x509cert == null)
				throw new Exception("Unable to find appropriate certificate in certificate store");

			AsymmetricAlgorithm privateKey = x509cert.PrivateKey;

			//We need a stronger key than just DSA.
			RSACryptoServiceProvider privateRSAKey = (RSACryptoServiceProvider)privateKey;

			X509CertificateParser parser = new X509CertificateParser();
			Org.BouncyCastle.X509.X509Certificate[] Certificates = new Org.BouncyCastle.X509.X509Certificate[1] { parser.ReadCertificate(x509cert.RawData) };

			PdfReader reader = new PdfReader(sourceFile);
			PdfStamper stamper = PdfStamper.CreateSignature(reader, destinationFile, '\0');
			PdfSignatureAppearance appearance = stamper.SignatureAppearance;
			appearance.SetCrypto(
				null,
				Certificates,
				null,
				PdfSignatureAppearance.WincerSigned);
			appearance.Reason = this.SignatureReason;
			appearance.Location = this.SignatureLocation;
			appearance.SignDate = DateTime.Now;
			appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(100, 100, 200, 200), 1, null);
			appearance.Acro6Layers = true;
			appearance.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;

			PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);
			dic.Date = new PdfDate(appearance.SignDate);
			dic.Name = PdfPkcs7.GetSubjectFields(Certificates[0]).GetField("CN");
			if (appearance.Reason != null)
				dic.Reason = appearance.Reason;
			if (appearance.Location != null)
				dic.Location = appearance.Location;
			appearance.CryptoDictionary = dic;

			// 4000 bytes are reserved for the PKCS#7 blob. Contents is written as hex inside angle
			// brackets, so it needs 4000 × 2 + 2 = 8002 characters of placeholder.
			int contentEstimated = 4000;

			System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
			exc[PdfName.Contents] = contentEstimated * 2 + 2;
			appearance.PreClose(exc);

			HashAlgorithm sha = new SHA1CryptoServiceProvider();
			Stream s = appearance.RangeStream;
			int read = 0;
			byte[] buff = new byte[8192];
			// Only the byte ranges outside the reserved Contents placeholder are hashed. This has
			// to happen after PreClose and before Close.
			while ((read = s.Read(buff, 0, 8192)) > 0)
			{
				sha.TransformBlock(buff, 0, read, buff, 0);
			}
			// An empty final block completes the SHA-1 digest so that Hash can be read.
			sha.TransformFinalBlock(buff, 0, 0);

			// The digest is wrapped with detached set to false, so the hash bytes are embedded as
			// the signed content.
			byte[] pk = SignMsg(sha.Hash, x509cert, false);

			byte[] outc = new byte[contentEstimated];

			PdfDictionary dic2 = new PdfDictionary();

			// The signature is zero-padded out to the reserved size. Array.Copy throws if the
			// encoded CMS is longer than 4000 bytes.
			Array.Copy(pk, 0, outc, 0, pk.Length);

			dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
			appearance.Close(dic2);
		}

		private static byte[] SignMsg(byte[] msg, System.Security.Cryptography.X509Certificates.X509Certificate2 signerCert, bool detached)
		{
			ContentInfo contentInfo = new ContentInfo(msg);
			SignedCms signedCms = new SignedCms(contentInfo, detached);
			CmsSigner signer = new CmsSigner(signerCert);
			// Only the signer's own certificate is put into the CMS, not the full chain.
			signer.IncludeOption = X509IncludeOption.EndCertOnly;
			signedCms.ComputeSignature(signer, true);
			return signedCms.Encode();
		}
	}

	class StampMaker
	{
		public static System.Drawing.Image GetImage(ILFStampAnnotation stamp, bool pdfa)
		{
			System.Drawing.Bitmap img = new System.Drawing.Bitmap(GetStampStream(stamp));
			if (!pdfa)
				img.MakeTransparent(img.Palette.Entries[1]);
			return img;
		}

		public static System.Drawing.Image GetImage(ILFBitmapAnnotation lfbmp)
		{
			return System.Drawing.Image.FromStream(new MemoryStream((byte[])lfbmp.Bitmap));
		}

		private static Stream GetStampStream(ILFStampAnnotation stamp)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			
			// This builds the 14-byte BMP file header in front of raw DIB data: "BM", the file
			// size (data + 14), two reserved zero words, then the pixel data offset. An offset of
			// 62 is 14 header bytes + a 40-byte info header + two 4-byte palette entries.
			writer.Write((byte)'B');
			writer.Write((byte)'M');

			byte[] bmpData = (byte[])stamp.Data;
			
			writer.Write((Int32)(bmpData.Length + 14));
			writer.Write((Int16)0);
			writer.Write((Int16)0);
			writer.Write((Int32)62);
			writer.Write(bmpData, 0, bmpData.Length);

			uint color = stamp.Color;

			// 0x36 (54) is the second palette entry, straight after the first one at 14 + 40. The
			// stamp colour goes there, stored in BMP byte order blue, green, red, reserved, taken
			// from a colour laid out as 0x00BBGGRR. For example, 0x000000FF writes 00 00 FF 00,
			// which is red.
			writer.Seek(0x36, SeekOrigin.Begin);
			writer.Write((byte)((color & 0x00FF0000) >> 16));
			writer.Write((byte)((color & 0x0000FF00) >> 8));
			writer.Write((byte)(color & 0x000000FF));
			writer.Write((byte)(0));

			// The stream is rewound so that Bitmap reads from the header and not from the end of
			// the data.
			stream.Seek(0, SeekOrigin.Begin);

			return stream;
		}

		private static Stream GetStampStream(ILFBitmapAnnotation lfbmp)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((byte)'B');
			writer.Write((byte)'M');
			byte[] bmpData = (byte[])lfbmp.Bitmap;
			writer.Write((Int32)(bmpData.Length + 14));
			writer.Write((Int16)0);
			writer.Write((Int16)0);
			// 0x436 (1078) is 14 + 40 + 256 palette entries × 4, which fits an 8-bit palettised
			// DIB.
			writer.Write((Int32)0x436);
			writer.Write(bmpData, 0, bmpData.Length);
			stream.Seek(0, SeekOrigin.Begin);

			return stream;
		}
	}

	class TextRedacter
	{
		ILFPage m_page;
		List<ILFLinkedAnnotation> m_blackouts;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:TextRedacter"/> class.
		/// </summary>
		/// <param name="page">The page upon which there will be an enumeration.</param>
		public TextRedacter(ILFPage page)
		{
			m_blackouts = new List<ILFLinkedAnnotation>();
			m_page = page;
			// Annotation indexes are 1-based, so the loop runs up to and including the count.
			for(int i = 1; i <= page.get_AnnotationCount(Annotation_Type.ANNOTATION_TYPE_REDACTION); ++i)
			{
				ILFLinkedAnnotation blackout = (ILFLinkedAnnotation) page.get_Annotation(Annotation_Type.ANNOTATION_TYPE_REDACTION, i);
				m_blackouts.Add(blackout);
			}

			// Entries whose cast to ILFLinkedAnnotation gave null are dropped here, before
			// sorting, so the comparer never sees null.
			m_blackouts.RemoveAll(ann => ann == null);

			m_blackouts.Sort((bo1, bo2) =>
			{
				// Redactions are ordered by Start, then by End, so RedactionHelper can walk them
				// front to back and drop each one once the character position passes its End.
				int result = bo1.Start - bo2.Start;
				if(result == 0)
					result = bo1.End - bo2.End;

				return result;
			});
		}

		/// <summary>
		/// Enumerates the positions of all words on this page, after applying the redactions while enuemrating.
		/// </summary>
		/// <value>The positions.</value>
		public IEnumerable<TextPosition> GetPositions()
		{
			RedactionHelper blackoutHelper = new RedactionHelper(m_blackouts);
			ILFText text = m_page.Text;
			for(int i = 1; i <= text.WordCount; ++i)
			{
				ILFWord word = text.get_Word(i);
				string wordText = word.Text;
				string dels = word.TrailingDelimiters;
				ILFRectangle r = word.Dimensions;
				iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(r.Left, r.Top, r.Right, r.Bottom);
				TextPosition result;
				if(blackoutHelper.CurrentRedaction == null)
				{
					result = new TextPosition(rect, wordText, dels);
				}
				else if((wordText.Length + dels.Length) + blackoutHelper.CharPosition <= blackoutHelper.CurrentRedaction.Start)
				{
					blackoutHelper.AdvanceCharPosition(wordText.Length + dels.Length);
					result = new TextPosition(rect, wordText, dels);
				}
				else if(blackoutHelper.CharPosition + wordText.Length - 1 <= blackoutHelper.CurrentRedaction.End)
				{
					blackoutHelper.AdvanceCharPosition(wordText.Length + dels.Length);
					continue;
				}
				else
				{
					// The word is partly covered. Each character is tested one at a time, because
					// advancing by one can move CurrentRedaction on to the next entry partway
					// through the word.
					StringBuilder wordResult = new StringBuilder();
					for(int read = 0; read < wordText.Length; ++read)
					{
						ILFLinkedAnnotation blackout = blackoutHelper.CurrentRedaction;
						// Start and End are both inclusive. A character is dropped only when Start
						// <= CharPosition <= End.
						if(blackout == null || blackout.Start > blackoutHelper.CharPosition || blackoutHelper.CharPosition > blackout.End)
							wordResult.Append(wordText[read]);
						
						blackoutHelper.AdvanceCharPosition(1);
					}

					StringBuilder delResult = new StringBuilder();
					for(int read = 0; read < dels.Length; ++read)
					{
						ILFLinkedAnnotation blackout = blackoutHelper.CurrentRedaction;
						if(blackout == null || blackout.Start > blackoutHelper.CharPosition || blackoutHelper.CharPosition > blackout.End)
							delResult.Append(dels[read]);

						blackoutHelper.AdvanceCharPosition(1);
					}

					// A partly redacted word keeps the rectangle of the whole word while its text
					// is shorter. If every character was covered, the text is empty.
					result = new TextPosition(rect, wordResult.ToString(), delResult.ToString());
				}

				yield return result;
			}
		}
	}

	class RedactionHelper
	{
		public RedactionHelper(List<ILFLinkedAnnotation> redactions)
		{
			// This copies the list, because entries are removed from the front as the position
			// moves and the caller's list must stay as it was.
			m_redactions = new List<ILFLinkedAnnotation>(redactions);
		}

		public int CharPosition
		{
			get
			{
				return m_charPosition;
			}
		}

		public void AdvanceCharPosition(int charCount)
		{
			m_charPosition += charCount;
			// A redaction is dropped once its End is less than the new position. At that point
			// the character at End has already been passed over.
			AdvanceRedactionIfBeyond(m_charPosition);
		}

		public ILFLinkedAnnotation CurrentRedaction
		{
			get
			{
				if(m_redactions.Count == 0)
					return null;
				return m_redactions[0];
			}
		}

		private void AdvanceRedactionIfBeyond(int charPosition)
		{
			while(CurrentRedaction != null)
			{
				// End must not be behind the position. When End equals the position the entry is
				// kept, because the character at End is current and still redacted.
				if(CurrentRedaction.End >= charPosition)
					break;

				m_redactions.RemoveAt(0);
			}
		}

		private List<ILFLinkedAnnotation> m_redactions;
		private int m_charPosition;
	}

	class TextPosition
	{
		public TextPosition(iTextSharp.text.Rectangle rect, string text, string delims)
		{
			Rect = rect;
			Text = text;
			Delimeters = delims;
		}

		public TextPosition(ILFWord word)
		{
			ILFRectangle r = word.Dimensions;
			Rect = new iTextSharp.text.Rectangle(r.Left, r.Top, r.Right, r.Bottom);
			Text = word.Text;
			Delimeters = word.TrailingDelimiters;
		}

		public string Text;
		public string Delimeters;
		public iTextSharp.text.Rectangle Rect;

		/// <summary>
		/// Enumerates the positions of all words on this page.
		/// </summary>
		/// <value>The positions.</value>
		public static IEnumerable<TextPosition> GetPositions(ILFPage page)
		{
			ILFText text = page.Text;
			for(int i = 1; i <= text.WordCount; ++i)
			{
				ILFWord word = text.get_Word(i);
				yield return new TextPosition(word);
			}
		}
	}
}
