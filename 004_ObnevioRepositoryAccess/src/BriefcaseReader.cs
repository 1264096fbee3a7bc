using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Reads a briefcase stream: detects the encrypted or signed layout at the start, walks the
    /// trailers (hash and signatures) backward from the end, hashes the content that precedes them,
    /// and appends new signature trailers. The reader owns the stream and closes it in Close.
    /// </summary>
    public sealed class BriefcaseReader : IDisposable
    {
        #region Constants

        /// <summary>
        /// Size of the footer closing every trailer: 4-byte data length + 1-byte type + 8-byte
        /// length field = 13.
        /// </summary>
        private const int TRAILER_TRAILER_SIZE = 13;

        // briefcase manifest entry
        private const string MANIFEST_ELEMENT_NAME = "manifest";
        private const string MANIFEST_FILE_NAME = "manifest.xml";

        private const string SIGNED_XML_SIGNATURE = "Signature";

        // IO constants
        private const int CHUNK_SIZE = 32 * 1024;
        /// <summary>
        /// One tar header block; the first block of the decompressed gzip data is read to find the
        /// manifest entry and its size.
        /// </summary>
        private const int TAR_HEADER = 512;

        #endregion

        #region Fields

        private List<BriefcaseSignature> trailerSigs = new List<BriefcaseSignature>();
        private BinaryReader bfReader = null;
        private EncryptedBriefcaseHeader encHeader = null; // null if not encrypted
        private bool validated = false;
        private bool bParsedTrailer = false;
        private bool bParsedSignatures = false;
        private bool bComputedHash = false;
        /// <summary>
        /// Stream offset where the earliest trailer's data starts; CalculateHash hashes only the
        /// bytes before it. Zero means no trailer was reached.
        /// </summary>
        private long trailerPosition = 0;

        private byte[] trailerHash = null;
        private byte[] calculatedHash = null;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the briefcase reader is currently open.
        /// </summary>
        public bool IsOpen
        {
            get { return bfReader != null; }
        }

        /// <summary>
        /// Gets the hash algorithm currently used for briefcase hash calculation.
        /// </summary>
        public string HashMethod
        {
            get { return "SHA1"; }
        }

        /// <summary>
        /// Gets whether this Briefcase is encrypted.
        /// </summary>
        public bool IsEncrypted { get; private set; }

        /// <summary>
        /// Whether or not briefcase is ready for signing.
        /// </summary>
        public bool IsReadyForSigning { get; private set; }

        /// <summary>
        /// The hash of the briefcase, stored in the trailer of the briefcase.
        /// </summary>
        public byte[] TrailerHash
        {
            get
            {
                // parse trailer if we haven't already
                if (bParsedTrailer)
                    return trailerHash;
                // ParseTrailer returns early for a briefcase not ready for signing, so this can
                // return null.
                ParseTrailer(false);
                return trailerHash;
            }
        }

        /// <summary>
        /// The hash of the briefcase, calculated to be compared to trailer hash.
        /// </summary>
        public byte[] CalculatedHash
        {
            get
            {
                // parse briefcase if we haven't already
                if (bComputedHash)
                    return calculatedHash;
                CalculateHash();
                return calculatedHash;
            }
        }

        /// <summary>
        /// The signatures on this briefcase, stored in the trailer of the briefcase.
        /// </summary>
        public BriefcaseSignature[] TrailerSignatures
        {
            get
            {
                // parse trailer signatures if we haven't already
                if (bParsedSignatures)
                    return trailerSigs.ToArray();
                // Stays empty when the briefcase is not ready for signing, because ParseTrailer
                // returns early.
                ParseTrailer(true);
                return trailerSigs.ToArray();
            }
        }

        /// <summary>
        /// Gets the encrypted briefcase header, if any.
        /// </summary>
        public EncryptedBriefcaseHeader EncryptedBriefcaseHeader
        {
            get { return encHeader; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the specified briefcase from disk
        /// </summary>
        /// <param name="bfPath"></param>
        public void Open(string bfPath)
        {
            // Write access is required because Sign appends to this same stream.
            FileStream fs = new FileStream(bfPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, CHUNK_SIZE);
            try
            {
                Open((Stream)fs);
            }
            catch
            {
                // Open(Stream) failed, so the file is closed here; otherwise nothing else would
                // own it.
                fs.Close();
                bfReader = null;
                throw;
            }
        }

        /// <summary>
        /// Opens the briefcase from the given stream
        /// </summary>
        /// <param name="bfStream"></param>
        public void Open(Stream bfStream)
        {
            if (IsOpen)
                throw new InvalidOperationException("BriefcaseReader is already open.");

            // Reset all variables
            IsEncrypted = false;
            // Cached results from a previously opened briefcase must not survive into this one.
            trailerSigs.Clear();
            encHeader = null;
            validated = bParsedTrailer = false;
            bParsedSignatures = bComputedHash = false;
            IsReadyForSigning = false;
            trailerHash = calculatedHash = null;
            trailerPosition = 0;

            bfReader = new BinaryReader(bfStream);
            // Reads the start of the stream once, setting IsEncrypted, encHeader and
            // IsReadyForSigning; any exception propagates to the caller.
            IsValidForSigning();
        }

        /// <summary>
        /// Adds a new briefcase signature.
        /// </summary>
        /// <param name="certificate">The certificate to be used to sign the briefcase.</param>
        /// <param name="signature">The signature object with image, comments, and other relevant metadata.</param>
        /// <returns>The BriefcaseSignature on success.</returns>
        public BriefcaseSignature Sign(X509Certificate2 certificate, BriefcaseSignature signature)
        {
            return Sign(certificate, signature, null);
        }

        /// <summary>
        /// Adds a new briefcase signature.
        /// </summary>
        /// <param name="certificate">The certificate to be used to sign the briefcase.</param>
        /// <param name="signature">The signature object with image, comments, and other relevant metadata.</param>
        /// <param name="timeStampAuthority">The timestamp authority to ask for timestamp</param>
        /// <returns>The BriefcaseSignature on success.</returns>
        public BriefcaseSignature Sign(X509Certificate2 certificate, BriefcaseSignature signature, ITimeStampAuthority timeStampAuthority)
        {
            if (certificate == null || !certificate.HasPrivateKey)
                throw new ArithmeticException("Signing key is not specified.");
            if (signature == null)
                throw new ArgumentNullException("signature");
            if (!signature.IsNew)
                throw new InvalidOperationException("Only new signatures support this operation.");

            // Null or empty values are stored as zero-length fields. Strings are UTF-16, matching
            // the decoding in ParseBriefcaseSignature.
            byte[] imgMimeBytes = String.IsNullOrEmpty(signature.ImageMimeType) ? new byte[0] : Encoding.Unicode.GetBytes(signature.ImageMimeType);
            byte[] commBytes = String.IsNullOrEmpty(signature.Comments) ? new byte[0] : Encoding.Unicode.GetBytes(signature.Comments);
            byte[] imgBytes = signature.Image == null ? new byte[0] : signature.Image;
            byte[] signerBytes = new byte[0];
            if (signature.Signer != null)
            {
                // The SID is written after a single length byte; binary SIDs are at most 68 bytes,
                // so the length fits.
                signerBytes = new byte[signature.Signer.BinaryLength];
                signature.Signer.GetBinaryForm(signerBytes, 0);
            }

            // Taken before appending, and it covers only the bytes before the first trailer, so
            // this and earlier signatures all sign the same hash. Throws if the briefcase is not
            // ready for signing or has no trailer.
            byte[] briefcaseHash = CalculatedHash;

            // Calculate hashes
            byte[] commentHash = null, imageHash = null;
            // Comment and image hashes stay null when those fields are empty.
            using (HashHelper hash = new HashHelper())
            {
                hash.Initialize(0x8004); // CALG_SHA1
                if (commBytes != null && commBytes.Length > 0)
                    commentHash = hash.ComputeHash(commBytes);
                if (signature.Image != null && signature.Image.Length > 0)
                    imageHash = hash.ComputeHash(signature.Image);
            }


            BriefcaseSignedXml signedXml = new BriefcaseSignedXml();
            signedXml.BriefcaseHash = briefcaseHash;
            signedXml.CommentHash = commentHash;
            signedXml.ImageHash = imageHash;

            // The timestamp authority stamps these exact XML bytes, which are also stored in the
            // trailer.
            byte[] signedXmlBytes = signedXml.Build(certificate);

            // get digital timestamp
            byte[] timestampBytes = new byte[0];
            if (timeStampAuthority != null) {
              timestampBytes = timeStampAuthority.RequestTimestamp(signedXmlBytes); 
            }

            // Byte count of the fields written below, in order. Example: no image, MIME type or
            // comment, a 28-byte signer, 100-byte XML and no timestamp: 4+4+4+8+1+28+4+100+4 =
            // 157.
            int dataLen = 4 + imgMimeBytes.Length + 4 + imgBytes.Length + 4 + commBytes.Length + 8 + 1 + signerBytes.Length + 4 + signedXmlBytes.Length + 4 + timestampBytes.Length;

            MemoryStream ms = new MemoryStream(dataLen);
            BinaryWriter bw = new BinaryWriter(ms);
            // This field order must match the read order in ParseBriefcaseSignature exactly.
            bw.Write(imgMimeBytes.Length);
            bw.Write(imgMimeBytes);
            bw.Write(imgBytes.Length);
            bw.Write(imgBytes);
            bw.Write(commBytes.Length);
            bw.Write(commBytes);
            bw.Write(signature.Timestamp.ToFileTimeUtc());
            bw.Write((byte)signerBytes.Length);
            bw.Write(signerBytes);
            bw.Write(signedXmlBytes.Length);
            bw.Write(signedXmlBytes);
            bw.Write(timestampBytes.Length);
            bw.Write(timestampBytes);
            // Footer: data length, type, then a length field that must equal dataLen + 26 for
            // ParseTrailer's consistency check. The footer ends at start + dataLen + 13, and
            // (start + dataLen + 13) - (dataLen + 26) + 13 = start. For dataLen 157 it stores 183.
            // A nonzero value also makes the backward walk continue past this trailer.
            bw.Write(dataLen);
            bw.Write((byte)BriefcaseTrailerType.Signature);
            bw.Write((long)(dataLen + 13 + 13));
            byte[] data = ms.ToArray();

            // Appended after all existing trailers, so the backward walk meets this one first.
            Stream stream = bfReader.BaseStream;
            stream.Seek(0, SeekOrigin.End);
            stream.Write(data, 0, data.Length);

            X509Certificate2Collection certs;
            BriefcaseSignedXml checkSignature = new BriefcaseSignedXml();
            // Loaded through the same checked loader as parsed signatures, so a new signature
            // exposes the same SignedXml and Certificates.
            XmlDocument doc = checkSignature.CheckedLoad(Encoding.UTF8.GetString(signedXmlBytes), out certs);

            // Set the response properties
            signature.SignedXml = doc;
            signature.Certificates = certs;
            signature.Value = signedXmlBytes;
            signature.DigitalTimestamp = timestampBytes;
            signature.Status = VerificationStatus.Success;

            // Do this last.
            if (bParsedSignatures)
                trailerSigs.Add(signature);

            return signature;
        }

        /// <summary>
        /// Runs cryptographic verification on every signature in the briefcase.
        /// </summary>
        /// <param name="flags">Flags to customize signature verification process.</param>
        /// <returns>True if every signature verified successfully.</returns>
        public bool Verify(SignatureVerificationFlags flags)
        {
            // Throws rather than returning false when the briefcase is not a signed one.
            if (!IsValidForSigning())
                throw new InvalidOperationException(Properties.Resources.EIC_INVALID_SIGNED_BRIEFCASE);
            if (!bParsedSignatures)
                ParseTrailer(true);

            bool verified = true;

            // &= keeps the loop going, so every signature runs Verify and gets its status updated.
            // No signatures yields true.
            foreach (BriefcaseSignature sig in trailerSigs)
                verified &= sig.Verify(flags) == VerificationStatus.Success;

            return verified;
        }

        /// <summary>
        /// Closes this briefcase reader instance.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                // Closing the BinaryReader also closes the underlying stream. Cached hashes and
                // flags are reset by the next Open.
                bfReader.Close();
                trailerSigs.Clear();
                bfReader = null;
            }
        }

        /// <summary>
        /// Walks trailers from the end of the stream toward the content. Signature mode collects
        /// signatures; hash mode reads the single hash trailer. Both modes record trailerPosition.
        /// </summary>
        private void ParseTrailer(bool parseSigOnly)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The BriefcaseReader is not open.");

            // no reason to parse the signed xml files unless we know this signed briefcase is validated
            if (!IsValidForSigning())
                return;

            // Each mode has its own flag, so parsing the hash does not count as parsing the
            // signatures.
            if (parseSigOnly ? bParsedSignatures : bParsedTrailer) // already parsed
                return;

            bfReader.BaseStream.Seek(0, SeekOrigin.End);
            bool done = false;
            int trailerLen = 0;
            long briefcaseLen = 0;

            long stepCount = 0;
            // stepCount is a negative offset from the end and grows by 13 + trailerLen per
            // trailer. Example with trailers of 157 (last) and 20 bytes: footer at -13, data at
            // -170, then footer at -183, data at -203. The walk stops on a zero length field or
            // when fewer than 13 bytes remain before the position.
            while (!done && bfReader.BaseStream.Position > TRAILER_TRAILER_SIZE)
            {
                // decrement counters first, otherwise we might
                // accidentally return garbage, and start parsing
                // into the zip entry stream

                // each trailer ends with the length of the trailer data (4 bytes),
                // the type of trailer (1 byte) and the length of the briefcase (8 bytes)
                stepCount -= TRAILER_TRAILER_SIZE;
                bfReader.BaseStream.Seek(stepCount, SeekOrigin.End);
                trailerLen = bfReader.ReadInt32();
                BriefcaseTrailerType type = (BriefcaseTrailerType)bfReader.ReadByte();
                briefcaseLen = bfReader.ReadInt64();

                // Any other type byte ends the parse as corrupted.
                if (type != BriefcaseTrailerType.Hash && type != BriefcaseTrailerType.Signature)
                    throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);

                // second to last trailer will have zero briefcaseLen -- break while loop when we find it
                if (briefcaseLen == 0)
                    done = true;
                done = briefcaseLen == 0;
                // stepCount now points at this trailer's data start. The check below compares that
                // with the stored length field; the terminating trailer is exempt.
                stepCount -= trailerLen;

                // sanity check: the stepped location must match the stated length of the briefcase
                if (bfReader.BaseStream.Position - briefcaseLen + TRAILER_TRAILER_SIZE != bfReader.BaseStream.Length + stepCount && !done) 
                {
                    throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
                }

                bfReader.BaseStream.Seek(stepCount, SeekOrigin.End);
                // Overwritten each step, so it ends at the earliest trailer visited.
                trailerPosition = bfReader.BaseStream.Position;
                if (!parseSigOnly && type == BriefcaseTrailerType.Hash)
                {
                    // A second hash trailer is corrupt. trailerHash is only reset by Open, and
                    // bParsedTrailer keeps this mode from running twice.
                    if (trailerHash != null)
                    {
                        // if we encounter a duplicate hash, throw ex
                        throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
                    }
                    else
                    {
                        trailerHash = bfReader.ReadBytes(trailerLen);
                    }
                }
                else if (parseSigOnly && type == BriefcaseTrailerType.Signature)
                {
                    // The stream sits at this trailer's data start, so the body is read from
                    // there.
                    ParseBriefcaseSignature(trailerLen);
                }
            }
            if (parseSigOnly)
                bParsedSignatures = true;
            else
                bParsedTrailer = true;
            // now the the briefcase hash is parsed, pass it to each signature object
            if (parseSigOnly)
            {
                // May trigger the hash-mode parse. If no trailer was found, trailerPosition is 0
                // and this throws.
                byte[] hash = CalculatedHash;
                foreach (BriefcaseSignature sig in trailerSigs)
                    sig.BriefcaseHash = hash;
            }
        }

        /// <summary>
        /// Reads the body in the order Sign writes it. Checked lengths are compared against dataLen
        /// before reading, so the read stays inside this trailer.
        /// </summary>
        private void ParseBriefcaseSignature(int dataLen)
        {
            int currentlyParsed = 0;
            int imgMimeLen, imgLen, commLen;
            byte[] imgMime = null, img, comm;
            byte[] signer = null;
            long timestamp;

            imgMimeLen = bfReader.ReadInt32();
            currentlyParsed += 4;
            if (currentlyParsed + imgMimeLen > dataLen)
                throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
            imgMime = bfReader.ReadBytes(imgMimeLen);
            currentlyParsed += imgMimeLen;
            imgLen = bfReader.ReadInt32();
            currentlyParsed += 4;
            if (currentlyParsed + imgLen > dataLen)
                throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
            img = bfReader.ReadBytes(imgLen);
            currentlyParsed += imgLen;
            commLen = bfReader.ReadInt32();
            currentlyParsed += 4;
            if (currentlyParsed + commLen > dataLen)
                throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
            comm = bfReader.ReadBytes(commLen);
            currentlyParsed += commLen;
            if (currentlyParsed + 8 > dataLen)
                throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);
            timestamp = bfReader.ReadInt64();
            currentlyParsed += 8;
            // extract signature details
            byte signerLength = bfReader.ReadByte();
            currentlyParsed += 1;
            // A zero length leaves Signer null.
            if (signerLength > 0)
            {
                signer = bfReader.ReadBytes(signerLength);
                currentlyParsed += signerLength;
            }
            int signedXmlLen = bfReader.ReadInt32();
            currentlyParsed += 4;
            if (signedXmlLen + currentlyParsed > dataLen)
                throw new MalformedDataException(Properties.Resources.EIC_SIGNED_BRIEFCASE_CORRUPTED_TRAILER);

            // Read the signedxml
            byte[] signedXml = bfReader.ReadBytes(signedXmlLen);

            // Read the timestamp length
            int timestampLen = bfReader.ReadInt32();

            // Read the timestamp value
            byte[] timestampValue = null;
            if (timestampLen > 0)
            {
                timestampValue = bfReader.ReadBytes(timestampLen);
            }

            X509Certificate2Collection certs;
            BriefcaseSignedXml checkSignature = new BriefcaseSignedXml();
            // Only parses the XML and extracts certificates; validity is left to Verify, so Status
            // starts as Unknown.
            XmlDocument doc = checkSignature.CheckedLoad(Encoding.UTF8.GetString(signedXml), out certs);

            // Create signature reference
            BriefcaseSignature bfSignature = new BriefcaseSignature()
            {
                Comments = Encoding.Unicode.GetString(comm),
                Image = img,
                ImageMimeType = Encoding.Unicode.GetString(imgMime),
                Signer = signer != null ? new SecurityIdentifier(signer, 0) : null,
                Timestamp = DateTime.FromFileTimeUtc(timestamp),
                Value = signedXml,
                DigitalTimestamp = timestampValue,
                Status = VerificationStatus.Unknown,
                SignedXml = doc,
                Certificates = certs
            };

            trailerSigs.Add(bfSignature);
        }

        private void CalculateHash()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The BriefcaseReader is not open.");

            // Both validates the briefcase and sets trailerPosition, which both checks below
            // depend on.
            ParseTrailer(false);
            if (!IsReadyForSigning)
                throw new InvalidOperationException("The briefcase is not prepared for signing.");
            if (trailerPosition == 0)
                throw new InvalidOperationException("Not a valid signed briefcase.");


            // Seek to the beginning of the file
            bfReader.BaseStream.Seek(0, SeekOrigin.Begin);

            using (HashHelper hash = new HashHelper())
            {
                hash.Initialize(HashMethod);
                // Hashes bytes [0, trailerPosition), keeping all trailers outside the hash,
                // including ones appended later. Example: a 10,000-byte file whose trailers take
                // 400 bytes hashes the first 9,600.
                calculatedHash = hash.HashStream(new PartialContentStream(bfReader.BaseStream, trailerPosition));
                bComputedHash = true;
            }
        }

        /// <summary>
        /// Runs once per Open and caches the result in validated. It moves the stream position, so
        /// callers seek before reading.
        /// </summary>
        private bool IsValidForSigning()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The BriefcaseReader is not open.");

            if (validated)
                return IsReadyForSigning;

            bfReader.BaseStream.Seek(0, SeekOrigin.Begin);

            // Check if its a encrypted briefcase
            int magicNumber = bfReader.ReadInt32();
            // A matching leading Int32 selects the encrypted layout; anything else is read as
            // gzip.
            if (magicNumber == 1111903326) // Signed briefcase has been encrypted
            {
                IsEncrypted = true;
                if (encHeader == null)
                    encHeader = new EncryptedBriefcaseHeader();

                // Fixed header after the magic: 2 + 2 + 16 + 4 bytes, followed by XmlLength bytes
                // of header XML.
                encHeader.MagicNumber = magicNumber;
                encHeader.VersionMajor = bfReader.ReadInt16();
                encHeader.VersionMinor = bfReader.ReadInt16();
                encHeader.IV = bfReader.ReadBytes(16);
                encHeader.XmlLength = bfReader.ReadInt32();

                if (encHeader.XmlLength < 0)
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                using (XmlReader xr = XmlUtil.GetStdReader(new PartialContentStream(bfReader.BaseStream, encHeader.XmlLength)))
                {
                    // Ready only when LFSignedBriefcase lies inside LFBriefcaseHeader. The
                    // encrypted body is not read here.
                    IsReadyForSigning = xr.ReadToFollowing("LFBriefcaseHeader") && xr.ReadToDescendant("LFSignedBriefcase");
                }
            }
            else // check if contains a signed briefcase
            {
                // Rewinds past the 4 bytes already read for the magic check.
                bfReader.BaseStream.Seek(0, SeekOrigin.Begin);

                // leaveOpen true: disposing the GZipStream must not close bfReader's stream.
                using (GZipStream gs = new GZipStream(bfReader.BaseStream, CompressionMode.Decompress, true))
                {
                    byte[] tarHeaderBytes = new byte[TAR_HEADER];

                    // Only the first 12 bytes of the name field are compared. A short read is
                    // treated as not ready.
                    if (gs.Read(tarHeaderBytes, 0, tarHeaderBytes.Length) == tarHeaderBytes.Length &&
                        Encoding.ASCII.GetString(tarHeaderBytes, 0, MANIFEST_FILE_NAME.Length) == MANIFEST_FILE_NAME)
                    {
                        // Tar size field at offset 124, as 11 octal digits. Example: "00000001750"
                        // is 1000. A non-octal character makes Convert throw.
                        string szSysInfoLen = Encoding.ASCII.GetString(tarHeaderBytes, 124, 11);
                        long uncompressedManifestLen = System.Convert.ToInt64(szSysInfoLen, 8);

                        if (uncompressedManifestLen > 0)
                        {
                            // The manifest data follows its header block directly; the window
                            // keeps the XML reader within its size.
                            using (System.Xml.XmlReader manifestReader = XmlUtil.GetStdReader(new PartialContentStream(gs, uncompressedManifestLen)))
                            {
                                IsReadyForSigning = manifestReader.ReadToFollowing(MANIFEST_ELEMENT_NAME, "http://obnevio.com/namespaces/cr/") && manifestReader.ReadToDescendant("LFSignedBriefcase", "http://obnevio.com/namespaces/cr/");
                            }
                        }
                    }
                }
            }

            // Also set when not ready, so a negative result is cached; an exception above leaves
            // it unset.
            validated = true;
            return IsReadyForSigning;
        }

        /// <summary>
        /// Explicit implementation; it allows use in a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Close();
        }

        #endregion
    }
}
