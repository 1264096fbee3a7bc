// Stand-in for the repository server's check of a document signature's time stamp:
// XLFVERIFYTIMESTAMP on /+LF/timestampauthority[/{name}] over a repository session, with an
// LF:documentsignature naming the signature by LF:id. A time-stamp authority is an outside service
// that this stand-in does not call; a profile the path names (the profiles are kept for server
// sessions, ServerRequests.cs) has to exist and be enabled, as over a server session.
// Instead it checks the time stamp the signature was stored with (LF:digitaltimestampdata, an
// RFC 3161 time-stamp token) against what was stamped: the token's own signature must verify with
// the certificate it carries, and its message imprint must be the hash of the signature's value.
// Whether the authority's certificate is trusted is not checked. A signature without a time stamp
// is refused with 9028, one whose time stamp does not match with 9000.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private const int MissingData = 9028;

        private Response TimeStampRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            if (request.Method != "XLFVERIFYTIMESTAMP")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on time-stamp authorities");
            }
            XElement profile = timeStampAuthorities.Find(request, rest);
            if (profile != null && (string)profile.Element(Cr + "enabled") != "1")
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The time-stamp authority \"" + (string)profile.Attribute("name") + "\" is disabled.");
            }
            string id = (string)ParseBody(request).Element(Cr + "id");
            DocumentSignatureRecord signature = signatures.FirstOrDefault(s => s.Id == ParseInt(id, "signature id"));
            if (signature == null)
            {
                throw RepositoryError.NotFound("Signature " + id);
            }
            string stamp = signature.Properties.Where(p => p.Name.LocalName == "digitaltimestampdata").Select(p => p.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(stamp))
            {
                throw new RepositoryError(409, MissingData, "The signature has no time stamp.");
            }
            if (!TimeStampMatches(Convert.FromBase64String(stamp), Convert.FromBase64String(signature.Value)))
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The time stamp does not verify for the signature.");
            }
            return new Response(200);
        }

        /// <summary>
        /// Whether a time-stamp token is signed by the certificate it carries and stamps the data.
        /// </summary>
        private static bool TimeStampMatches(byte[] token, byte[] data)
        {
            SignedCms cms = new SignedCms();
            try
            {
                cms.Decode(token);
                cms.CheckSignature(true);
                // TSTInfo: version, policy, messageImprint { hashAlgorithm { algorithm, ... }, hashedMessage }, ...
                List<Der> imprint = Der.Read(Der.Read(cms.ContentInfo.Content)[0].Content)[2].Children;
                HashAlgorithm hash = HashAlgorithm.Create(new Oid(imprint[0].Children[0].ObjectId).FriendlyName ?? "");
                if (hash == null)
                {
                    return false;
                }
                using (hash)
                {
                    return hash.ComputeHash(data).SequenceEqual(imprint[1].Content);
                }
            }
            catch (Exception e)
            {
                if (!(e is CryptographicException || e is ArgumentException || e is IndexOutOfRangeException))
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// The content of one DER item.
        /// </summary>
        private sealed class Der
        {
            public byte[] Content;

            public List<Der> Children
            {
                get { return Read(Content); }
            }

            /// <summary>
            /// An OBJECT IDENTIFIER's content in dotted form.
            /// </summary>
            public string ObjectId
            {
                get
                {
                    StringBuilder text = new StringBuilder();
                    text.Append(Math.Min(Content[0] / 40, 2)).Append('.').Append(Content[0] - 40 * Math.Min(Content[0] / 40, 2));
                    long value = 0;
                    for (int i = 1; i < Content.Length; i++)
                    {
                        value = (value << 7) | (uint)(Content[i] & 0x7F);
                        if ((Content[i] & 0x80) == 0)
                        {
                            text.Append('.').Append(value);
                            value = 0;
                        }
                    }
                    return text.ToString();
                }
            }

            /// <summary>
            /// The items one after another in the bytes.
            /// </summary>
            public static List<Der> Read(byte[] bytes)
            {
                List<Der> items = new List<Der>();
                int at = 0;
                while (at < bytes.Length)
                {
                    at++; // the tag
                    int length = bytes[at++];
                    if (length >= 0x80)
                    {
                        int count = length & 0x7F;
                        length = 0;
                        for (int i = 0; i < count; i++)
                        {
                            length = (length << 8) | bytes[at++];
                        }
                    }
                    if (length < 0 || at + length > bytes.Length)
                    {
                        throw new ArgumentException("Bad DER length");
                    }
                    items.Add(new Der { Content = bytes.Skip(at).Take(length).ToArray() });
                    at += length;
                }
                return items;
            }
        }
    }
}
