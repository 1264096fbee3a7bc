/*
 * Static helpers that create, update, delete, fetch and list event records on the repository
 * server over HTTP, and each public call checks its arguments before any request is made. A record
 * is addressed by numeric id (a query parameter) or by name (a path segment) under one event URL,
 * and the GetUri overloads build these URLs. GetFromServer, SaveToServer and DeleteFromServer
 * carry the wire protocol: they send XML bodies, accept only their listed success status codes,
 * and turn any other response into the exception returned by ProtocolUtil.DecodeError.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
    public static class Event
    {
        /// <summary>
        /// Server error code that Create treats as a name collision and answers by renaming; any
        /// other error code is rethrown.
        /// </summary>
        private const int FieldNameNotUniqueError = 9204;

        /// <summary>
        /// Works on a copy of info bound to session, so the caller's object gets no session and is
        /// never renamed; the returned copy holds the saved state.
        /// </summary>
        public static EventInfo Create(EventInfo info, bool autoRename, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            // Only an object with no session is accepted, because Create attaches the session to
            // its copy itself.
            if (info.Session != null)
                throw new InvalidOperationException("Object must not have a session assigned.");
            if (session == null)
                throw new ArgumentNullException("session");

            EventInfo ei = new EventInfo(info);
            ei.mySession = session;
            if (autoRename)
            {
                bool again = true;
                int iteration = 0;
                while (again)
                {
                    try
                    {
                        ei.Save();
                        again = false;
                    }
                    catch (ObnevioRepositoryException lrex)
                    {
                        // Each collision asks LFUtil.GetCandidateName for a new name built from
                        // the caller's original name and a counter that rises by one each time (1,
                        // 2, 3, ...), passing 255 as the last argument; the loop repeats until a
                        // save succeeds or a different error is thrown.
                        if (lrex.ErrorCode == FieldNameNotUniqueError)
                            ei.Name = LFUtil.GetCandidateName(info.Name, ++iteration, 255);
                        else
                            throw;
                    }
                }
            }
            else
                ei.Save();
            return ei;
        }

        public static void Update(int eventId, EventInfo info, Session session)
        {
            // Ids below 1, including zero, are rejected before any request is made.
            if (eventId < 1)
                throw new ArgumentOutOfRangeException("eventId");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // Update always sends PUT (isCreate false), so the reply body is not read back into
            // info.
            SaveToServer(info, GetUri(eventId), false, session);
        }

        public static void Update(string eventName, EventInfo info, Session session)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException(global::Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "eventName");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(eventName), false, session);
        }

        public static void Delete(int eventId, Session session)
        {
            if (eventId < 1)
                throw new ArgumentOutOfRangeException("eventId");
            if (session == null)
                throw new ArgumentNullException("session");
            DeleteFromServer(GetUri(eventId), session);
        }

        public static void Delete(string eventName, Session session)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException(global::Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "eventName");
            if (session == null)
                throw new ArgumentNullException("session");
            DeleteFromServer(GetUri(eventName), session);
        }

        public static EventInfo GetInfo(int eventId, Session session)
        {
            if (eventId < 1)
                throw new ArgumentOutOfRangeException("eventId");
            if (session == null)
                throw new ArgumentNullException("session");

            // The object starts with only the id and session, and Refresh(false) is what fills it
            // before it is returned.
            EventInfo evt = new EventInfo(eventId, session);
            evt.Refresh(false);
            return evt;
        }

        public static EventInfo GetInfo(string eventName, Session session)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException(global::Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "eventName");
            if (session == null)
                throw new ArgumentNullException("session");

            EventInfo evt = new EventInfo(eventName, session);
            evt.Refresh(false);
            return evt;
        }

        public static EventInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            // The reader gets the collection URL with no id or name, and reading the records is
            // left to EventInfoReader.
            return new EventInfoReader(GetUri(), session);
        }

        internal static void GetFromServer(EventInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "GET";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Only 200 counts as success here; any other status is decoded into an
                    // exception before info is touched.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The reader skips ahead to the first eventtype element in the LF namespace; a
                    // body without one is treated as malformed instead of as an empty record.
                    if (!reader.ReadToFollowing("eventtype", XmlUtil.LfNamespace))
                        throw new MalformedDataException(global::Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                    info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        internal static void SaveToServer(EventInfo info, HttpUrl uri, bool isCreate, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // POST creates a record and PUT replaces the one named by the URL.
                request.Method = isCreate ? "POST" : "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // The body is written and the writer closed before SendRequest, because the
                // request stream is filled first and the response is only read afterwards.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                info.ToXml(writer);
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Both 201 Created and 200 OK are accepted, which covers replies to create and
                    // to update.
                    if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    // Only a create reads the reply back into info; if the reply has no eventtype
                    // element, info keeps what was sent.
                    if (isCreate)
                    {
                        XmlReader xmlReader = XmlUtil.GetStdReader(response.GetResponseStream());
                        if (xmlReader.ReadToFollowing("eventtype", XmlUtil.LfNamespace))
                            info.FromXml(xmlReader);
                    }
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Delete accepts only 200; any other status, even another 2xx code, raises the
                    // decoded error.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/event");
        }
        internal static HttpUrl GetUri(int eventId)
        {
            HttpUrl uri = new HttpUrl("/+LF/event");
            // Example: id 42 gives the event path with the query id=42.
            uri.InsertQuery("id", eventId);
            return uri;
        }
        internal static HttpUrl GetUri(string eventName)
        {
            HttpUrl uri = new HttpUrl("/+LF/event");
            // The name becomes one more path segment under the event path.
            uri.AddPathComponent(eventName);
            return uri;
        }
    }
}
