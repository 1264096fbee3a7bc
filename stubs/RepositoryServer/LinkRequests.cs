// Stand-in for the repository server's shortcuts and entry links. XMKLINK at a path creates a
// shortcut to the entry X-LF-Target names. Entry link types live at /+LF/linktype (GET lists or
// reads ?id=, PUT creates one with Overwrite F and answers its id, or changes it, DELETE deletes
// it with its links). On an entry, XLINK adds and removes links from it (LF:linkoperations), PUT
// ?notes=1 changes a link's comment and GET ?links=src_cdest lists the links from and to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private Response CreateShortcut(Request request, List<string> names, RepositorySession session)
        {
            string target = request.Header("X-LF-Target") ?? "";
            Entry targetEntry = repository.FindEntry(ParseInt(target.Substring(target.LastIndexOf('/') + 1), "target id"));
            Response created = Create(request, names, EntryKind.Shortcut, session);
            repository.FindEntry(ParseInt(created.Headers.First(h => h.Key == "X-LF-ID").Value, "entry id")).Target = targetEntry;
            return created;
        }

        private LinkTypeDef FindLinkType(string id)
        {
            LinkTypeDef type = repository.LinkTypes.FirstOrDefault(t => t.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (type == null)
            {
                throw new RepositoryError(404, ErrorCode.LinkTypeNotFound, "Link type " + id + " not found");
            }
            return type;
        }

        private Response LinkTypeRequest(Request request)
        {
            CurrentSession(request);
            string id = request.QueryValue("id");
            if (id == null && request.Method == "GET")
            {
                return Xml(200, Collection(repository.LinkTypes.Select(LinkTypeXml)));
            }
            if (id == null && request.Method == "PUT" && request.Header("Overwrite") == "F")
            {
                LinkTypeDef created = new LinkTypeDef { Id = repository.NextLinkTypeId++ };
                ChangeLinkType(created, ParseBody(request));
                repository.LinkTypes.Add(created);
                return Xml(201, LinkTypeXml(created));
            }
            LinkTypeDef type = FindLinkType(id);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, LinkTypeXml(type));
                case "PUT":
                    ChangeLinkType(type, ParseBody(request));
                    return new Response(200);
                case "DELETE":
                    repository.LinkTypes.Remove(type);
                    repository.Links.RemoveAll(l => l.Type == type);
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a link type");
        }

        private void ChangeLinkType(LinkTypeDef type, XElement body)
        {
            string source = (string)body.Element(Cr + "sourcelabel") ?? "";
            if (repository.LinkTypes.Any(t => t != type && string.Equals(t.SourceLabel, source, StringComparison.OrdinalIgnoreCase)))
            {
                throw RepositoryError.NameConflict(source);
            }
            type.SourceLabel = source;
            type.TargetLabel = (string)body.Element(Cr + "targetlabel") ?? "";
            type.Description = (string)body.Element(Cr + "descrip") ?? "";
        }

        private static XElement LinkTypeXml(LinkTypeDef type)
        {
            return new XElement(Cr + "linktype", LfPrefix(),
                new XElement(Cr + "id", type.Id),
                new XElement(Cr + "sourcelabel", type.SourceLabel),
                new XElement(Cr + "targetlabel", type.TargetLabel),
                new XElement(Cr + "descrip", type.Description));
        }

        private Response EntryLinkRequest(Request request, Entry entry)
        {
            switch (request.Method)
            {
                case "GET":
                    // The comment, when there is one, comes before the paths: the reader stops
                    // at the first text element it reads and finds the paths by id otherwise.
                    return Xml(200, new XElement(Cr + "entrylinks", LfPrefix(),
                        repository.Links.Where(l => l.Source == entry || l.Target == entry).Select(l => new XElement(Cr + "entrylink",
                            new XElement(Cr + "id", l.Source.Id),
                            new XElement(Cr + "linktypeid", l.Type.Id),
                            new XElement(Cr + "linkto", l.Target.Id),
                            l.Comment.Length == 0 ? null : new XElement(Cr + "comment", l.Comment),
                            new XElement(Cr + "srcpath", l.Source.ProtocolPath),
                            new XElement(Cr + "tgtpath", l.Target.ProtocolPath)))));
                case "XLINK":
                    foreach (XElement operation in ParseBody(request).Elements())
                    {
                        LinkTypeDef type = FindLinkType((string)operation.Element(Cr + "linktypeid"));
                        Entry target = repository.FindEntry(ParseInt((string)operation.Element(Cr + "linkto"), "link target"));
                        LinkRecord existing = repository.Links.FirstOrDefault(l => l.Source == entry && l.Target == target && l.Type == type);
                        if (operation.Name == Cr + "add")
                        {
                            if (existing != null)
                            {
                                throw RepositoryError.NameConflict(type.SourceLabel);
                            }
                            repository.Links.Add(new LinkRecord { Source = entry, Target = target, Type = type, Comment = (string)operation.Attribute("comment") ?? "" });
                        }
                        else
                        {
                            repository.Links.Remove(ExistingLink(existing));
                        }
                    }
                    return new Response(200);
                case "PUT":
                    XElement body = ParseBody(request);
                    LinkRecord changed = ExistingLink(repository.Links.FirstOrDefault(l => l.Source == entry
                        && l.Target.Id.ToString(CultureInfo.InvariantCulture) == (string)body.Element(Cr + "linkto")
                        && l.Type.Id.ToString(CultureInfo.InvariantCulture) == (string)body.Element(Cr + "linktypeid")));
                    changed.Comment = (string)body.Element(Cr + "comment") ?? "";
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an entry's links");
        }

        private static LinkRecord ExistingLink(LinkRecord link)
        {
            if (link == null)
            {
                throw new RepositoryError(404, ErrorCode.EntryLinkNotFound, "No such entry link.");
            }
            return link;
        }
    }
}
