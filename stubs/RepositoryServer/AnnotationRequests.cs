// Stand-in for the repository server's annotations and stamps. On a document (?pgid= or ?pg=
// naming the page): POST ?op=createann adds the LF:ann elements of an LF:annotations body and
// answers their ids for the client's tempids; PUT ?ann=mult replaces them; GET ?ann=all reads
// them (one page or the whole document); DELETE and MOVE ?ann={id} delete one or move it to the
// page in X-LF-ID and X-LF-PageID; GET and PUT ?ann={id}&l=1 read and write an attachment
// annotation's file; GET ?ann={id}&l=1&op=history reads a note's history, the text it was given
// each time it was saved while it kept history (keephist), by whom and when. An annotation is
// kept in the form it is read back in: the client writes its comment, custom data and text as
// child elements and its flags as T/F, and reads them as attributes and 1/0. Stamps live at
// /+LF/stamp/public, /+LF/stamp/personal (the user's own) and /+LF/stamp?id=.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed partial class PageAnnotation
    {
        /// <summary>
        /// A note's LF:revision elements, oldest first.
        /// </summary>
        public List<XElement> History = new List<XElement>();
    }

    public sealed partial class RepositoryServer
    {
        private const int StampAnnotationType = 16;
        private const int AttachmentAnnotationType = 9;
        private static readonly string[] AnnotationFlags = { "protect", "private", "keephist" };
        private static readonly string[] AnnotationTexts = { "comment", "customdata", "text" };

        private Response AnnotationRequest(Request request, Entry entry, RepositorySession session)
        {
            Document(entry);
            string ann = request.QueryValue("ann");
            if (request.Method == "GET" && ann == "all")
            {
                List<Page> pages = request.QueryValue("pgid") != null || request.QueryValue("pg") != null
                    ? new List<Page> { AddressedPage(request, entry) }
                    : entry.Pages;
                return Xml(200, new XElement(Cr + "annotations", LfPrefix(),
                    pages.SelectMany(p => p.Annotations.Select(a => AnnotationXml(entry, p, a)))));
            }
            Page page = AddressedPage(request, entry);
            switch (request.Method)
            {
                case "POST":
                    XElement ids = new XElement(Cr + "annotations", LfPrefix());
                    foreach (XElement item in ParseBody(request).Elements(Cr + "ann"))
                    {
                        PageAnnotation added = new PageAnnotation { Id = repository.NextAnnotationId++, Xml = Normalize(item) };
                        added.Xml.SetAttributeValue("created", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
                        added.Xml.SetAttributeValue("sid", session.User.Sid);
                        KeepHistory(added, null, session);
                        page.Annotations.Add(added);
                        ids.Add(new XElement(Cr + "ann", new XAttribute("tempid", (string)item.Attribute("tempid")), new XAttribute("id", added.Id)));
                    }
                    entry.Touch();
                    return Xml(201, ids);
                case "PUT":
                    if (ann == "mult")
                    {
                        foreach (XElement item in ParseBody(request).Elements(Cr + "ann"))
                        {
                            PageAnnotation changed = FindAnnotation(page, (string)item.Attribute("id"));
                            XElement xml = Normalize(item);
                            xml.SetAttributeValue("created", (string)changed.Xml.Attribute("created"));
                            xml.SetAttributeValue("sid", (string)changed.Xml.Attribute("sid"));
                            string before = (string)changed.Xml.Attribute("text");
                            changed.Xml = xml;
                            KeepHistory(changed, before, session);
                        }
                        entry.Touch();
                        return new Response(200);
                    }
                    PageAnnotation attached = FindAnnotation(page, ann);
                    attached.Attachment = request.Body;
                    return new Response(200).With("X-LF-ID", attached.Id.ToString(CultureInfo.InvariantCulture));
                case "GET":
                    PageAnnotation file = FindAnnotation(page, ann);
                    if (request.QueryValue("op") == "history")
                    {
                        return Xml(200, new XElement(Cr + "history", LfPrefix(), file.History));
                    }
                    if (file.Attachment == null)
                    {
                        throw new RepositoryError(404, ErrorCode.NoRendition, "The annotation has no attachment.");
                    }
                    return Content(request, file.Attachment, (string)file.Xml.Attribute("mime") ?? "application/octet-stream");
                case "DELETE":
                    page.Annotations.Remove(FindAnnotation(page, ann));
                    entry.Touch();
                    return new Response(200);
                case "MOVE":
                    PageAnnotation moved = FindAnnotation(page, ann);
                    Entry target = Document(repository.FindEntry(ParseInt(request.Header("X-LF-ID"), "entry id")));
                    if (target != entry)
                    {
                        CheckLock(request, target, session);
                    }
                    Page targetPage = target.Pages.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == request.Header("X-LF-PageID"));
                    if (targetPage == null)
                    {
                        throw new RepositoryError(404, ErrorCode.PageNotFound, "No such page.");
                    }
                    page.Annotations.Remove(moved);
                    moved.Id = repository.NextAnnotationId++;
                    targetPage.Annotations.Add(moved);
                    entry.Touch();
                    target.Touch();
                    return new Response(200).With("X-LF-ID", moved.Id.ToString(CultureInfo.InvariantCulture));
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an annotation");
        }

        /// <summary>
        /// Adds a revision to a note that keeps history when its text is new or changed.
        /// </summary>
        private static void KeepHistory(PageAnnotation note, string before, RepositorySession session)
        {
            string text = (string)note.Xml.Attribute("text");
            if ((string)note.Xml.Attribute("keephist") == "1" && text != null && text != before)
            {
                note.History.Add(new XElement(Cr + "revision", new XAttribute("text", text), new XAttribute("sid", session.User.Sid),
                    new XAttribute("timestamp", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture))));
            }
        }

        private static PageAnnotation FindAnnotation(Page page, string id)
        {
            PageAnnotation found = page.Annotations.FirstOrDefault(a => a.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (found == null)
            {
                throw new RepositoryError(404, ErrorCode.AnnotationNotFound, "Annotation " + id + " not found");
            }
            return found;
        }

        /// <summary>
        /// An annotation as sent, in the form it is read back in: text-only child elements become
        /// attributes, T/F flags become 1/0, the tempid goes.
        /// </summary>
        private static XElement Normalize(XElement item)
        {
            XElement xml = new XElement(item);
            xml.SetAttributeValue("tempid", null);
            foreach (XElement text in xml.Elements().Where(e => AnnotationTexts.Contains(e.Name.LocalName)).ToList())
            {
                xml.SetAttributeValue(text.Name.LocalName, text.Value);
                text.Remove();
            }
            foreach (string flag in AnnotationFlags)
            {
                XAttribute value = xml.Attribute(flag);
                if (value != null)
                {
                    value.Value = value.Value == "T" || value.Value == "1" ? "1" : "0";
                }
            }
            xml.SetAttributeValue("lastmodified", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
            return xml;
        }

        /// <summary>
        /// A stored annotation with what the server adds on reading: its id, its page (from 0),
        /// a stamp annotation's image and an attachment's size.
        /// </summary>
        private XElement AnnotationXml(Entry entry, Page page, PageAnnotation annotation)
        {
            XElement xml = new XElement(annotation.Xml);
            xml.SetAttributeValue("id", annotation.Id);
            xml.SetAttributeValue("pagenum", entry.Pages.IndexOf(page));
            int type = (int?)xml.Attribute("anntype") ?? -1;
            if (type == StampAnnotationType)
            {
                StampDef stamp = repository.Stamps.FirstOrDefault(s => s.Id == ((int?)xml.Attribute("stampid") ?? 0));
                if (stamp != null)
                {
                    xml.SetAttributeValue("bitmap", Convert.ToBase64String(stamp.Data));
                }
            }
            else if (type == AttachmentAnnotationType && annotation.Attachment != null)
            {
                xml.SetAttributeValue("size", annotation.Attachment.Length);
            }
            return xml;
        }

        /// <summary>
        /// /+LF/stamp/public[/{name}], /+LF/stamp/personal[/{name}] and /+LF/stamp?id=: GET reads
        /// one stamp or lists them (LF:col), PUT creates one (Overwrite F, answered with the stamp)
        /// or changes its name or image, DELETE deletes it. A personal stamp is its owner's alone.
        /// </summary>
        private Response StampRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            string id = request.QueryValue("id");
            bool isPublic = rest.Count > 0 && rest[0] == "public";
            List<StampDef> visible = repository.Stamps.Where(s => s.IsPublic || s.Owner == session.User).ToList();
            if (id == null && rest.Count == 1 && request.Method == "GET")
            {
                return Xml(200, Collection(visible.Where(s => s.IsPublic == isPublic).Select(StampXml)));
            }
            string name = rest.Count == 2 ? rest[1] : null;
            StampDef stamp = id != null
                ? visible.FirstOrDefault(s => s.Id.ToString(CultureInfo.InvariantCulture) == id)
                : visible.FirstOrDefault(s => s.IsPublic == isPublic && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (request.Method == "PUT" && request.Header("Overwrite") == "F")
            {
                if (name == null)
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidName, "A stamp is created by its name.");
                }
                if (stamp != null)
                {
                    throw RepositoryError.NameConflict(name);
                }
                stamp = new StampDef { Id = repository.NextStampId++, Name = name, IsPublic = isPublic, Owner = session.User };
                repository.Stamps.Add(stamp);
                ChangeStamp(stamp, ParseBody(request));
                return Xml(201, StampXml(stamp));
            }
            if (stamp == null)
            {
                throw new RepositoryError(404, ErrorCode.StampNotFound, "Stamp " + (id ?? name) + " not found");
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, StampXml(stamp));
                case "PUT":
                    ChangeStamp(stamp, ParseBody(request));
                    return new Response(200);
                case "DELETE":
                    repository.Stamps.Remove(stamp);
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a stamp");
        }

        private void ChangeStamp(StampDef stamp, XElement body)
        {
            string name = (string)body.Attribute("name");
            if (name != null && repository.Stamps.Any(s => s != stamp && s.IsPublic == stamp.IsPublic && (stamp.IsPublic || s.Owner == stamp.Owner)
                && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw RepositoryError.NameConflict(name);
            }
            stamp.Name = name ?? stamp.Name;
            string data = (string)body.Attribute("stampdata");
            if (data != null)
            {
                stamp.Data = Convert.FromBase64String(data);
            }
        }

        private static XElement StampXml(StampDef stamp)
        {
            return new XElement(Cr + (stamp.IsPublic ? "publicstamp" : "personalstamp"), LfPrefix(),
                new XAttribute("name", stamp.Name),
                new XElement(Cr + "id", stamp.Id),
                new XElement(Cr + "stampdata", Convert.ToBase64String(stamp.Data)),
                stamp.IsPublic ? new XElement(Cr + "ownersid") : new XElement(Cr + "ownersid", stamp.Owner.Sid));
        }
    }
}
