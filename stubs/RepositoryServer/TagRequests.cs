// Stand-in for the repository server's tags. /+LF/tag lists them (?id=auth: those the user may
// use), /+LF/tag/{name} and /+LF/tag?id= read, create (PUT, Overwrite F), change (PUT,
// Overwrite T) and delete one. The client writes a tag's watermark as LF elements (required as
// T/F) and reads it as attributes (required as 1/0). On an entry, GET ?tagid=all lists the
// assigned tags, PUT and DELETE ?tagid={id} assign and unassign one, GET ?tag=watermarks answers
// the watermarks of the assigned tags.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private Response TagRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            string id = request.QueryValue("id");
            if (request.Method == "GET" && rest.Count == 0 && (id == null || id == "auth"))
            {
                return Xml(200, Collection(repository.Tags.Select(TagXml)));
            }
            string name = rest.Count == 1 ? rest[0] : null;
            TagDef tag = id != null
                ? repository.Tags.FirstOrDefault(t => t.Id.ToString(CultureInfo.InvariantCulture) == id)
                : repository.Tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (request.Method == "PUT" && request.Header("Overwrite") == "F")
            {
                if (name == null)
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidName, "A tag is created by its name.");
                }
                if (tag != null)
                {
                    throw RepositoryError.NameConflict(name);
                }
                tag = new TagDef { Id = repository.NextTagId++, Name = name };
                ChangeTag(tag, ParseBody(request));
                repository.Tags.Add(tag);
                return new Response(201).With("X-LF-ID", tag.Id.ToString(CultureInfo.InvariantCulture));
            }
            if (tag == null)
            {
                throw new RepositoryError(404, ErrorCode.TagNotFound, "Tag " + (id ?? name) + " not found");
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, TagXml(tag));
                case "PUT":
                    ChangeTag(tag, ParseBody(request));
                    return new Response(200);
                case "DELETE":
                    repository.Tags.Remove(tag);
                    foreach (Entry entry in repository.Entries.Values)
                    {
                        entry.Tags.Remove(tag.Id);
                    }
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a tag");
        }

        private TagDef FindTag(string id)
        {
            TagDef tag = repository.Tags.FirstOrDefault(t => t.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (tag == null)
            {
                throw new RepositoryError(404, ErrorCode.TagNotFound, "Tag " + id + " not found");
            }
            return tag;
        }

        /// <summary>
        /// Takes what an LF:tag body gives: name and secure as attributes, the description and the
        /// watermark as elements.
        /// </summary>
        private void ChangeTag(TagDef tag, XElement body)
        {
            string name = (string)body.Attribute("name");
            if (name != null && repository.Tags.Any(t => t != tag && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw RepositoryError.NameConflict(name);
            }
            tag.Name = name ?? tag.Name;
            tag.IsSecure = body.Attribute("secure") != null ? (string)body.Attribute("secure") == "1" : tag.IsSecure;
            tag.Description = (string)body.Element(Cr + "descrip") ?? tag.Description;
            if (body.Element(Cr + "text") != null)
            {
                tag.WatermarkText = (string)body.Element(Cr + "text");
                tag.WatermarkRequired = (string)body.Element(Cr + "required") == "T";
                tag.Angle = ParseInt((string)body.Element(Cr + "angle"), "angle");
                tag.Size = ParseInt((string)body.Element(Cr + "size"), "size");
                tag.X = ParseInt((string)body.Element(Cr + "x"), "x");
                tag.Y = ParseInt((string)body.Element(Cr + "y"), "y");
            }
        }

        private static XElement TagXml(TagDef tag)
        {
            return new XElement(Cr + "tag", LfPrefix(),
                new XAttribute("name", tag.Name),
                new XAttribute("secure", tag.IsSecure ? "1" : "0"),
                new XAttribute("x", tag.X),
                new XAttribute("y", tag.Y),
                new XAttribute("angle", tag.Angle),
                new XAttribute("size", tag.Size),
                new XAttribute("required", tag.WatermarkRequired ? "1" : "0"),
                new XElement(Cr + "id", tag.Id),
                new XElement(Cr + "descrip", tag.Description),
                new XElement(Cr + "text", tag.WatermarkText));
        }

        private Response EntryTagRequest(Request request, Entry entry)
        {
            if (request.QueryValue("tag") == "watermarks")
            {
                Document(entry);
                return Xml(200, new XElement(Cr + "tags", LfPrefix(), entry.Tags
                    .Select(t => new { Tag = FindTag(t.Key.ToString(CultureInfo.InvariantCulture)), Comment = t.Value })
                    .Where(t => t.Tag.WatermarkText.Length > 0)
                    .Select(t => new XElement(Cr + "tag",
                        new XAttribute("id", t.Tag.Id),
                        new XAttribute("name", t.Tag.Name),
                        new XAttribute("descrip", t.Tag.Description),
                        new XAttribute("comment", t.Comment),
                        new XAttribute("text", t.Tag.WatermarkText),
                        new XAttribute("secure", t.Tag.IsSecure ? "1" : "0"),
                        new XAttribute("x", t.Tag.X),
                        new XAttribute("y", t.Tag.Y),
                        new XAttribute("angle", t.Tag.Angle),
                        new XAttribute("size", t.Tag.Size),
                        new XAttribute("required", t.Tag.WatermarkRequired ? "1" : "0")))));
            }
            string tagId = request.QueryValue("tagid");
            switch (request.Method)
            {
                case "GET":
                    // Empty description and comment elements are left out: the reader takes a
                    // present one as holding text.
                    return Xml(200, new XElement(Cr + "tags", LfPrefix(), entry.Tags.Select(t =>
                    {
                        TagDef tag = FindTag(t.Key.ToString(CultureInfo.InvariantCulture));
                        return new XElement(Cr + "tagapp",
                            new XElement(Cr + "tag", new XAttribute("id", tag.Id), new XAttribute("secure", tag.IsSecure ? "1" : "0")),
                            new XElement(Cr + "entryId", entry.Id),
                            tag.Description.Length == 0 ? null : new XElement(Cr + "descrip", tag.Description),
                            t.Value.Length == 0 ? null : new XElement(Cr + "comment", t.Value));
                    })));
                case "PUT":
                    TagDef assigned = FindTag(tagId);
                    entry.Tags[assigned.Id] = (string)ParseBody(request).Element(Cr + "comment") ?? "";
                    return new Response(200);
                case "DELETE":
                    if (!entry.Tags.Remove(FindTag(tagId).Id))
                    {
                        throw new RepositoryError(404, ErrorCode.TagNotFound, "Tag " + tagId + " is not assigned to \"" + entry.Name + "\"");
                    }
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an entry's tags");
        }
    }
}
