// Stand-in for the repository server's alternate electronic documents: named files a document
// holds beside its electronic document, addressed as the entry plus ?altedoc={name}. XREPORT
// ?altedoc lists them (binary report), XREPORT ?altedoc={name} reads one; PROPFIND does the same
// on a version (/+LF/version/{id}/{n}), as they were when it was made. POST creates one (or
// replaces it with an empty one), PUT writes its content or, with X-LF-DeleteAltElec, deletes it,
// GET reads its content and PROPPATCH of LF:altedoc changes its MIME type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class AlternateEdocRecord
    {
        public string Name;
        public string MimeType = "";
        public byte[] Content = new byte[0];

        public AlternateEdocRecord Copy()
        {
            return new AlternateEdocRecord { Name = Name, MimeType = MimeType, Content = Content };
        }
    }

    internal sealed partial class Entry
    {
        /// <summary>
        /// The alternate electronic documents by name.
        /// </summary>
        public Dictionary<string, AlternateEdocRecord> AltEdocs = new Dictionary<string, AlternateEdocRecord>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed partial class RepositoryServer
    {
        /// <param name="entry">The document, or a version's content (reached by PROPFIND and GET only).</param>
        private Response AlternateEdocRequest(Request request, Entry entry, RepositorySession session)
        {
            Document(entry);
            string name = request.QueryValue("altedoc");
            if (name.Length == 0 && (request.Method == "XREPORT" || request.Method == "PROPFIND"))
            {
                return AlternateEdocAnswer(request, entry.AltEdocs.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase));
            }
            if (request.Method == "POST")
            {
                entry.AltEdocs[name] = new AlternateEdocRecord { Name = name };
                entry.Touch();
                return new Response(201);
            }
            AlternateEdocRecord alt;
            if (!entry.AltEdocs.TryGetValue(name, out alt))
            {
                throw new RepositoryError(404, ErrorCode.NoRendition, "\"" + entry.Name + "\" has no alternate electronic document \"" + name + "\".");
            }
            switch (request.Method)
            {
                case "XREPORT":
                case "PROPFIND":
                    return AlternateEdocAnswer(request, new[] { alt });
                case "GET":
                    DemandRead(session, entry);
                    return Content(request, alt.Content, alt.MimeType.Length == 0 ? "application/octet-stream" : alt.MimeType);
                case "PUT":
                    if (request.Header("X-LF-DeleteAltElec") == "T")
                    {
                        entry.AltEdocs.Remove(alt.Name);
                    }
                    else
                    {
                        alt.Content = request.Body;
                        alt.MimeType = ContentType(request);
                    }
                    entry.Touch();
                    return new Response(200);
                case "PROPPATCH":
                    alt.MimeType = (string)ParseBody(request).Attribute("altedocmime") ?? alt.MimeType;
                    entry.Touch();
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an alternate electronic document");
        }

        /// <summary>
        /// LF:altedoc elements: a report for XREPORT, a multistatus for PROPFIND on a version.
        /// </summary>
        private static Response AlternateEdocAnswer(Request request, IEnumerable<AlternateEdocRecord> alts)
        {
            if (request.Method == "PROPFIND")
            {
                return MultiStatus(request.Path, alts.Select(a => new XElement(Cr + "altedoc",
                    new XAttribute("altedocname", a.Name),
                    new XAttribute("altedocmime", a.MimeType),
                    new XAttribute("altedocsize", a.Content.LongLength))).ToArray());
            }
            ReportWriter report = new ReportWriter();
            report.StartElement("altedocs", Protocol.CrNamespace);
            foreach (AlternateEdocRecord alt in alts)
            {
                report.StartElement("altedoc", Protocol.CrNamespace);
                report.Attribute("altedocname", alt.Name);
                report.Attribute("altedocmime", alt.MimeType);
                report.Attribute("altedocsize", alt.Content.LongLength.ToString(CultureInfo.InvariantCulture));
                report.EndElement();
            }
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }
    }
}
