// Stand-in for the repository server's tables of small named objects that the client describes in
// XML (locations, event types, calendar cycles, cutoff criteria, disposition schedules, e-mail
// server profiles, time-stamp authorities...): each is kept as the element the client sent, with
// the id the server gave it in the "id" attribute, and is found by that id or by its unique name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class XmlObjectStore
    {
        /// <summary>
        /// The objects' element name (in the cr namespace) and the attribute holding the name.
        /// </summary>
        public readonly string Element;
        public readonly string Key;
        private readonly int conflictCode;
        private readonly int notFoundCode;
        private readonly List<XElement> items = new List<XElement>();
        private int nextId = 1;

        /// <param name="conflictCode">The error a second object with the same name gets.</param>
        /// <param name="notFoundCode">The error an unknown id or name gets.</param>
        public XmlObjectStore(string element, string key, int conflictCode, int notFoundCode)
        {
            Element = element;
            Key = key;
            this.conflictCode = conflictCode;
            this.notFoundCode = notFoundCode;
        }

        public IEnumerable<XElement> Items
        {
            get { return items; }
        }

        public static int Id(XElement item)
        {
            return (int)item.Attribute("id");
        }

        public string Name(XElement item)
        {
            return (string)item.Attribute(Key) ?? "";
        }

        /// <summary>
        /// The object a request names: by ?id= or by the first path segment after the area;
        /// null when it names none (the whole table).
        /// </summary>
        public XElement Find(Request request, List<string> rest)
        {
            string id = request.QueryValue("id");
            if (id != null)
            {
                int value;
                XElement byId = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? Find(value) : null;
                return byId ?? Missing(id);
            }
            if (rest.Count > 0)
            {
                return items.FirstOrDefault(i => string.Equals(Name(i), rest[0], StringComparison.OrdinalIgnoreCase)) ?? Missing(rest[0]);
            }
            return null;
        }

        public XElement Find(int id)
        {
            return items.FirstOrDefault(i => Id(i) == id);
        }

        private XElement Missing(string what)
        {
            throw new RepositoryError(404, notFoundCode, Element + " \"" + what + "\" not found");
        }

        /// <summary>
        /// Stores a new object under a new id and answers the stored element.
        /// </summary>
        public XElement Add(XElement item)
        {
            CheckName(item, null);
            item = new XElement(item);
            item.SetAttributeValue("id", nextId++);
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Replaces an object's description, keeping its id.
        /// </summary>
        public XElement Replace(XElement old, XElement item)
        {
            CheckName(item, old);
            item = new XElement(item);
            item.SetAttributeValue("id", Id(old));
            items[items.IndexOf(old)] = item;
            return item;
        }

        public void Remove(XElement item)
        {
            items.Remove(item);
        }

        private void CheckName(XElement item, XElement except)
        {
            string name = Name(item);
            if (name.Length == 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, Element + " without a " + Key);
            }
            if (items.Any(i => i != except && string.Equals(Name(i), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new RepositoryError(409, conflictCode, "\"" + name + "\" already exists");
            }
        }

        /// <summary>
        /// The whole table as the listing readers expect it: LF:col around the objects.
        /// </summary>
        public XElement ToCol()
        {
            return new XElement(Protocol.Cr + "col", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace), items);
        }
    }
}
