// Stand-in for the repository server's discussions: discussions of a folder (GET and POST
// /+LF/entry/{folder}?discussion[&recursive=1]; GET, PUT and DELETE /+LF/discussion/{id}), their
// topics (/+LF/topic?discussionid=..., /+LF/topic/{id}; a new topic brings its first comment), the
// topics' comments (/+LF/comment?topicid=... or ?tocid=... for a folder's, /+LF/comment/{id}), a
// folder's comment and alert templates (/+LF/entry/{folder}?ctempl[={id}] and ?atempl[={id}|all])
// and the watches of discussions and topics (?watch[={sid}]). Lists come as LF:col, ranges of
// them by 1-based positions bidx..eidx (an end of 0 or less reaches the last one). The access
// control of discussions and topics is in SecurityRequests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// A discussion, topic, comment, comment template or alert template.
    /// </summary>
    internal sealed class DiscussionItem
    {
        public int Id;
        public string Kind;
        public int FolderId;
        public int DiscussionId;
        public int TopicId;
        public string Name = "";
        public string Description = "";
        public string Subject = "";
        public string Text = "";
        public User Creator;
        public DateTime Posted = DateTime.UtcNow;
        public DateTime? Edited;
        public bool Locked;
        public List<XElement> Attachments = new List<XElement>();
        /// <summary>
        /// The LF:dwatch elements of a discussion or topic, as the clients sent them.
        /// </summary>
        public List<XElement> Watches = new List<XElement>();
    }

    public sealed partial class RepositoryServer
    {
        private const int AccessDenied = 9013;
        private const int ObjectLocked = 9045;

        private readonly List<DiscussionItem> discussionItems = new List<DiscussionItem>();
        private int nextDiscussionItemId = 1;

        /// <summary>
        /// The discussion queries on a folder entry; null when the request has none.
        /// </summary>
        private Response DiscussionEntryRequest(Request request, Entry entry, List<string> names)
        {
            string kind = request.QueryValue("discussion") != null ? "discussion" : request.QueryValue("ctempl") != null ? "commentempl"
                : request.QueryValue("atempl") != null ? "alertempl" : null;
            if (kind == null)
            {
                return null;
            }
            Entry folder = Existing(entry, names);
            if (!folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + folder.Name + "\" is not a folder.");
            }
            RepositorySession session = CurrentSession(request);
            string id = kind == "discussion" ? "" : request.QueryValue(kind == "commentempl" ? "ctempl" : "atempl");
            if (id.Length == 0 && request.Method == "POST")
            {
                DiscussionItem item = NewDiscussionItem(kind, session);
                item.FolderId = folder.Id;
                ReadDiscussionItem(item, ParseBody(request));
                return new Response(201).With("X-LF-ID", item.Id.ToString(CultureInfo.InvariantCulture));
            }
            if (id.Length == 0 || id == "all")
            {
                bool recursive = request.QueryValue("recursive") == "1";
                return ItemList(discussionItems.Where(i => i.Kind == kind && (i.FolderId == folder.Id || (recursive && repository.Entries.ContainsKey(i.FolderId) && repository.Entries[i.FolderId].IsWithin(folder)))));
            }
            DiscussionItem template = FindDiscussionItem(kind, id);
            if (template.FolderId != folder.Id)
            {
                throw RepositoryError.NotFound(kind + " " + id);
            }
            return DiscussionItemRequest(request, template);
        }

        /// <summary>
        /// /+LF/discussion, /+LF/topic and /+LF/comment.
        /// </summary>
        private Response DiscussionRequest(Request request, string kind, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (rest.Count > 0)
            {
                return DiscussionItemRequest(request, FindDiscussionItem(kind, rest[0]));
            }
            // A new topic names its discussion in the body, a new comment its topic in the query.
            XElement body = request.Method == "POST" ? ParseBody(request) : null;
            string parentId = request.QueryValue(kind == "topic" ? "discussionid" : "topicid") ?? (body == null ? null : (string)body.Attribute("discussionid"));
            if (body != null && parentId != null)
            {
                DiscussionItem parent = FindDiscussionItem(kind == "topic" ? "discussion" : "topic", parentId);
                if (parent.Locked)
                {
                    throw new RepositoryError(423, ObjectLocked, "The topic is locked.");
                }
                DiscussionItem item = NewDiscussionItem(kind, session);
                item.DiscussionId = kind == "topic" ? parent.Id : parent.DiscussionId;
                item.TopicId = kind == "topic" ? 0 : parent.Id;
                ReadDiscussionItem(item, body);
                if (kind == "topic")
                {
                    // A topic starts with its first comment.
                    item.FolderId = parent.FolderId;
                    DiscussionItem opening = NewDiscussionItem("comment", session);
                    opening.DiscussionId = parent.Id;
                    opening.TopicId = item.Id;
                    opening.FolderId = parent.FolderId;
                    opening.Text = item.Text;
                    opening.Attachments = item.Attachments;
                }
                else
                {
                    item.FolderId = parent.FolderId;
                }
                return new Response(201).With("X-LF-ID", item.Id.ToString(CultureInfo.InvariantCulture));
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on " + kind);
            }
            IEnumerable<DiscussionItem> items;
            if (parentId != null)
            {
                int parent = FindDiscussionItem(kind == "topic" ? "discussion" : "topic", parentId).Id;
                items = discussionItems.Where(i => i.Kind == kind && (kind == "topic" ? i.DiscussionId : i.TopicId) == parent);
            }
            else
            {
                Entry folder = repository.FindEntry(ParseInt(request.QueryValue("tocid"), "folder id"));
                DateTime begin = ParseProtocolDate(request.QueryValue("btime"));
                DateTime end = ParseProtocolDate(request.QueryValue("etime"));
                items = discussionItems.Where(i => i.Kind == kind && repository.Entries.ContainsKey(i.FolderId) && repository.Entries[i.FolderId].IsWithin(folder)
                    && i.Posted >= begin && i.Posted <= end);
            }
            items = items.OrderBy(i => i.Id);
            if (request.QueryValue("sortasc") == "0")
            {
                items = items.Reverse();
            }
            int first = Math.Max(ParseInt(request.QueryValue("bidx") ?? "1", "begin index"), 1);
            int last = ParseInt(request.QueryValue("eidx") ?? "0", "end index");
            items = items.Skip(first - 1);
            return ItemList(last > 0 ? items.Take(Math.Max(last - first + 1, 0)) : items);
        }

        /// <summary>
        /// GET, PUT and DELETE of one item, and the watches of discussions and topics.
        /// </summary>
        private Response DiscussionItemRequest(Request request, DiscussionItem item)
        {
            RepositorySession session = CurrentSession(request);
            string watch = request.QueryValue("watch");
            if (watch != null && (item.Kind == "discussion" || item.Kind == "topic"))
            {
                switch (request.Method)
                {
                    case "POST":
                        XElement added = ParseBody(request);
                        string sid = (string)added.Attribute("sid") ?? session.User.Sid;
                        added.SetAttributeValue("sid", sid);
                        item.Watches.RemoveAll(w => (string)w.Attribute("sid") == sid);
                        item.Watches.Add(added);
                        return new Response(200);
                    case "GET":
                        return Xml(200, new XElement(Cr + "col", LfPrefix(), item.Watches.Where(w => watch.Length == 0 || (string)w.Attribute("sid") == watch)));
                    case "DELETE":
                        if (item.Watches.RemoveAll(w => (string)w.Attribute("sid") == watch) == 0)
                        {
                            throw RepositoryError.NotFound("Watch of " + watch);
                        }
                        return new Response(200);
                }
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, ItemXml(item));
                case "PUT":
                    if (item.Kind == "comment" && item.Creator != session.User)
                    {
                        throw new RepositoryError(403, AccessDenied, "Only its author edits a comment.");
                    }
                    ReadDiscussionItem(item, ParseBody(request));
                    if (item.Kind == "comment")
                    {
                        item.Edited = DateTime.UtcNow;
                    }
                    return new Response(200);
                case "DELETE":
                    discussionItems.RemoveAll(i => i == item || (item.Kind == "discussion" && i.DiscussionId == item.Id) || (item.Kind == "topic" && i.TopicId == item.Id));
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on " + item.Kind);
        }

        private DiscussionItem NewDiscussionItem(string kind, RepositorySession session)
        {
            DiscussionItem item = new DiscussionItem { Id = nextDiscussionItemId++, Kind = kind, Creator = session.User };
            discussionItems.Add(item);
            if (kind == "discussion" || kind == "topic")
            {
                // A new discussion or topic is owned by its creator and takes the default list.
                accessLists[item] = new AccessList { OwnerSid = session.User.Sid, Entries = new List<AccessEntry>(AccessListOf(kind + ":default").Entries) };
            }
            return item;
        }

        private DiscussionItem FindDiscussionItem(string kind, string id)
        {
            int value;
            DiscussionItem item = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? discussionItems.FirstOrDefault(i => i.Kind == kind && i.Id == value) : null;
            if (item == null)
            {
                throw RepositoryError.NotFound(kind + " " + id);
            }
            return item;
        }

        /// <summary>
        /// Takes what the client's XML sets: the name, subject and lock state as attributes, the
        /// description, text and attachments as elements.
        /// </summary>
        private static void ReadDiscussionItem(DiscussionItem item, XElement body)
        {
            item.Name = (string)body.Attribute("name") ?? item.Name;
            item.Subject = (string)body.Attribute("subject") ?? item.Subject;
            item.Locked = body.Attribute("islocked") == null ? item.Locked : (string)body.Attribute("islocked") == "1";
            item.Description = (string)body.Element(Cr + "descrip") ?? item.Description;
            item.Text = (string)body.Element(Cr + "text") ?? item.Text;
            XElement attachments = body.Element(Cr + "attachments");
            if (attachments != null)
            {
                item.Attachments = attachments.Elements(Cr + "attachment").Select(a => new XElement(a)).ToList();
            }
        }

        private Response ItemList(IEnumerable<DiscussionItem> items)
        {
            return Xml(200, new XElement(Cr + "col", LfPrefix(), items.Select(ItemXml)));
        }

        /// <summary>
        /// An item as the readers take it: one element per value.
        /// </summary>
        private XElement ItemXml(DiscussionItem item)
        {
            XElement xml = new XElement(Cr + item.Kind, new XElement(Cr + "id", item.Id));
            Func<string, object, XElement> value = (name, content) => new XElement(Cr + name, content);
            List<DiscussionItem> comments = discussionItems.Where(i => i.Kind == "comment" && i.TopicId == item.Id).OrderBy(i => i.Id).ToList();
            switch (item.Kind)
            {
                case "discussion":
                    xml.Add(value("tocid", item.FolderId), value("name", item.Name), Person(item, "owner"), Person(item, "creator"),
                        value("descrip", item.Description), value("topiccount", discussionItems.Count(i => i.Kind == "topic" && i.DiscussionId == item.Id)));
                    break;
                case "topic":
                    xml.Add(value("name", item.Name), Person(item, "owner"), Person(item, "creator"), value("discussionid", item.DiscussionId),
                        value("islocked", item.Locked ? "1" : "0"), value("replycount", Math.Max(comments.Count - 1, 0)));
                    if (comments.Count > 0)
                    {
                        xml.Add(Person(comments.Last(), "lastcommenter"), value("firstcommenttime", RfcDate(comments.First().Posted)), value("lastcommenttime", RfcDate(comments.Last().Posted)));
                    }
                    break;
                case "comment":
                    xml.Add(Person(item, "creator"), value("postedtime", RfcDate(item.Posted)), value("discussionid", item.DiscussionId), value("topicid", item.TopicId),
                        value("attachments", item.Attachments.Select(a => AttachmentXml(a))), value("text", item.Text));
                    if (item.Edited.HasValue)
                    {
                        xml.Add(value("editedtime", RfcDate(item.Edited)));
                    }
                    break;
                case "commentempl":
                    xml.Add(value("tocid", item.FolderId), value("name", item.Name), value("text", item.Text));
                    break;
                case "alertempl":
                    xml.Add(value("tocid", item.FolderId), value("name", item.Name), value("subject", item.Subject), value("text", item.Text));
                    break;
            }
            return xml;
        }

        private static IEnumerable<XElement> Person(DiscussionItem item, string role)
        {
            yield return new XElement(Cr + (role + "name"), item.Creator.Name);
            yield return new XElement(Cr + (role + "sid"), item.Creator.Sid);
        }

        /// <summary>
        /// An attachment with the size of the document's electronic file.
        /// </summary>
        private XElement AttachmentXml(XElement attachment)
        {
            Entry document;
            repository.Entries.TryGetValue((int?)attachment.Attribute("tocid") ?? 0, out document);
            XElement xml = new XElement(attachment);
            xml.SetAttributeValue("size", document == null || document.Edoc == null ? 0 : document.Edoc.LongLength);
            return xml;
        }
    }
}
