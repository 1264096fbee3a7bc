// Stand-in for the repository server's document signatures and certificate store. The server
// describes a document in a manifest (XLFGETMANIFEST): its electronic document, its pages, its
// template and field values, and the signatures a counter-signature signs; the client signs the
// manifest and hands in the signature (XLFADDSIGNATURE), which the server keeps with its signer
// and time. The certificate store keeps certificates with the trustees they belong to. This part
// answers those two verbs on documents, /+LF/documentsignature and /+LF/certificates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class DocumentSignatureRecord
    {
        public int Id;
        public Entry Document;
        /// <summary>
        /// The version signed, 0 for the document.
        /// </summary>
        public int Version;
        public string SignerSid;
        public DateTime Time;
        public List<int> Targets = new List<int>();
        /// <summary>
        /// The elements the client sent: algorithm, value, public key, comment, certificate...
        /// </summary>
        public List<XElement> Properties = new List<XElement>();

        public string Value
        {
            get { return Properties.Where(p => p.Name.LocalName == "signaturevalue").Select(p => p.Value).FirstOrDefault() ?? ""; }
        }
    }

    public sealed partial class RepositoryServer
    {
        private static readonly string[] SignatureProperties =
        {
            "signaturealgorithm", "signaturevalue", "publickey", "comment", "thumbprint", "subject",
            "signatureimage", "signatureimagemime", "digitaltimestampdata",
        };

        private readonly List<DocumentSignatureRecord> signatures = new List<DocumentSignatureRecord>();
        private int nextSignatureId = 1;
        private readonly List<XElement> certificates = new List<XElement>();

        /// <summary>
        /// XLFGETMANIFEST and XLFADDSIGNATURE on a document, or null for other requests.
        /// </summary>
        private Response SignatureRequest(Request request)
        {
            if (request.Method != "XLFGETMANIFEST" && request.Method != "XLFADDSIGNATURE")
            {
                return null;
            }
            RepositorySession session = CurrentSession(request);
            VersionRecord version = AddressedVersion(request);
            Securable target = version == null ? SecurableOf(request) : null;
            Entry document = version != null ? repository.FindEntry(version.Content.Id) : target == null ? null : target.Entry;
            if (document == null || document.IsFolder)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Only a document is signed.");
            }
            XElement body = request.Body.Length == 0 ? null : ParseBody(request);
            List<DocumentSignatureRecord> targets = TargetsOf(body, document);
            if (request.Method == "XLFGETMANIFEST")
            {
                return new Response(200).WithBody(SignatureManifest(version == null ? document : version.Content, targets), XmlContentType);
            }
            if (body == null)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "The signature is missing.");
            }
            DocumentSignatureRecord signature = new DocumentSignatureRecord
            {
                Id = nextSignatureId++,
                Document = document,
                Version = version != null ? version.Number : document.Versions == null ? 0 : document.Versions.Count,
                SignerSid = session.User.Sid,
                Time = DateTime.UtcNow,
                Targets = targets.Select(t => t.Id).ToList(),
                Properties = body.Elements().Where(e => SignatureProperties.Contains(e.Name.LocalName)).Select(e => new XElement(e)).ToList(),
            };
            signatures.Add(signature);
            Audit(session, AuditEvent.CreateDocumentSignature, document.UrlPath, entry: document);
            return Xml(200, WithLfPrefix(SignatureXml(signature)));
        }

        /// <summary>
        /// The signatures a LF:targetsignatures element names; each must be on the document.
        /// </summary>
        private List<DocumentSignatureRecord> TargetsOf(XElement body, Entry document)
        {
            XElement list = body == null ? null : body.Name.LocalName == "targetsignatures" ? body : body.Element(Cr + "targetsignatures");
            if (list == null)
            {
                return new List<DocumentSignatureRecord>();
            }
            return list.Elements(Cr + "documentsignature").Select(e =>
            {
                int id = ParseInt((string)e.Attribute("id"), "signature id");
                DocumentSignatureRecord target = signatures.FirstOrDefault(s => s.Id == id && s.Document == document);
                if (target == null)
                {
                    throw RepositoryError.NotFound("Signature " + id.ToString(CultureInfo.InvariantCulture));
                }
                return target;
            }).ToList();
        }

        /// <summary>
        /// What a signature covers: the electronic document and each page part by their SHA-256
        /// hashes, the template and field values, and the values of the signatures it signs.
        /// </summary>
        private static byte[] SignatureManifest(Entry document, List<DocumentSignatureRecord> targets)
        {
            using (SHA256 sha = SHA256.Create())
            {
                Func<byte[], string> hash = data => Convert.ToBase64String(sha.ComputeHash(data ?? new byte[0]));
                XElement manifest = new XElement(Cr + "manifest", LfPrefix(),
                    new XElement(Cr + "tocid", document.Id),
                    new XElement(Cr + "edoc", new XAttribute("type", document.EdocType), hash(document.Edoc)),
                    document.Pages.Select((page, index) => new XElement(Cr + "page", new XAttribute("n", index + 1),
                        page.Parts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new XElement(Cr + p.Key, hash(p.Value))))),
                    new XElement(Cr + "pset", document.Template == null ? "" : document.Template.Name),
                    document.Fields.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f =>
                        new XElement(Cr + "field", new XAttribute("name", f.Key), f.Value.Select(v => new XElement(Cr + "v", v)))),
                    targets.Select(t => new XElement(Cr + "targetsignature", new XAttribute("id", t.Id), t.Value)));
                return System.Text.Encoding.UTF8.GetBytes(manifest.ToString(SaveOptions.DisableFormatting));
            }
        }

        private static XElement SignatureXml(DocumentSignatureRecord signature)
        {
            return new XElement(Cr + "documentsignature",
                new XElement(Cr + "id", signature.Id),
                new XElement(Cr + "tocid", signature.Document.Id),
                new XElement(Cr + "docversionnumber", signature.Version),
                new XElement(Cr + "sid", signature.SignerSid),
                new XElement(Cr + "timestamp", signature.Time.ToString("r", CultureInfo.InvariantCulture)),
                new XElement(Cr + "iscountersignature", signature.Targets.Count > 0 ? "T" : "F"),
                signature.Properties);
        }

        /// <summary>
        /// GET ?doc= lists a document's signatures, ?sig= the signatures a signature signs (with
        /// countersigs=1 the ones that sign it); DELETE /id removes one, and with
        /// InvalidateCounterSignatures=1 the counter-signatures on it.
        /// </summary>
        private Response DocumentSignatureRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (request.Method == "DELETE")
            {
                int id = ParseInt(rest.Count == 1 ? rest[0] : null, "signature id");
                DocumentSignatureRecord signature = signatures.FirstOrDefault(s => s.Id == id);
                if (signature == null)
                {
                    throw RepositoryError.NotFound("Signature " + rest[0]);
                }
                signatures.Remove(signature);
                if (request.QueryValue("InvalidateCounterSignatures") == "1")
                {
                    signatures.RemoveAll(s => s.Targets.Contains(id));
                }
                Audit(session, AuditEvent.DeleteDocumentSignature, signature.Document.UrlPath, entry: signature.Document);
                return new Response(204);
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on signatures");
            }
            IEnumerable<DocumentSignatureRecord> found;
            if (request.QueryValue("doc") != null)
            {
                Entry document = repository.FindEntry(ParseInt(request.QueryValue("doc"), "document id"));
                found = signatures.Where(s => s.Document == document);
            }
            else
            {
                int id = ParseInt(request.QueryValue("sig"), "signature id");
                DocumentSignatureRecord signature = signatures.FirstOrDefault(s => s.Id == id);
                if (signature == null)
                {
                    throw RepositoryError.NotFound("Signature " + request.QueryValue("sig"));
                }
                found = request.QueryValue("countersigs") == "1"
                    ? signatures.Where(s => s.Targets.Contains(id))
                    : signatures.Where(s => signature.Targets.Contains(s.Id));
            }
            return Xml(200, Collection(found.Select(SignatureXml)));
        }

        /// <summary>
        /// /+LF/certificates: GET lists them (?sid= those of a trustee, with recursegroups=true
        /// also its groups'), GET /thumbprint reads one, PUT /thumbprint stores one (Overwrite F
        /// keeps an existing one), DELETE /thumbprint removes it.
        /// </summary>
        private Response CertificateRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            string thumbprint = rest.Count > 0 ? rest[0] : null;
            XElement certificate = thumbprint == null ? null
                : certificates.FirstOrDefault(c => string.Equals((string)c.Element(Cr + "thumbprint"), thumbprint, StringComparison.OrdinalIgnoreCase));
            switch (request.Method)
            {
                case "GET":
                    if (thumbprint != null)
                    {
                        return Xml(200, WithLfPrefix(new XElement(certificate ?? throw RepositoryError.NotFound("Certificate " + thumbprint))));
                    }
                    IEnumerable<XElement> found = certificates;
                    string sid = request.QueryValue("sid");
                    if (sid != null)
                    {
                        Trustee trustee = Trustees.FirstOrDefault(t => t.Sid == sid);
                        HashSet<string> sids = request.QueryValue("recursegroups") == "true" && trustee != null
                            ? new HashSet<string>(WithGroups(trustee).Select(t => t.Sid)) : new HashSet<string> { sid };
                        found = found.Where(c => sids.Contains((string)c.Element(Cr + "sid") ?? ""));
                    }
                    return Xml(200, Collection(found.Select(c => new XElement(c))));
                case "PUT":
                    if (certificate != null)
                    {
                        if (request.Header("Overwrite") == "F")
                        {
                            throw RepositoryError.NameConflict(thumbprint);
                        }
                        certificates.Remove(certificate);
                    }
                    XElement body = ParseBody(request);
                    if (!string.Equals((string)body.Element(Cr + "thumbprint"), thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        throw RepositoryError.BadRequest(ErrorCode.BadXml, "The certificate is not the one named.");
                    }
                    certificates.Add(new XElement(Cr + "certificate", body.Elements()));
                    return new Response(200);
                case "DELETE":
                    if (certificate == null)
                    {
                        throw RepositoryError.NotFound("Certificate " + thumbprint);
                    }
                    certificates.Remove(certificate);
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on certificates");
        }
    }
}
