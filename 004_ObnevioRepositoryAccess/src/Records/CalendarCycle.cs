/*
 * Exposes static create, update, delete, lookup and enumerate operations for calendar cycles,
 * checking arguments and then exchanging XML over HTTP with the session. Update and Delete go
 * straight to SaveToServer or DeleteFromServer with a URI built from an id or a code. Create and
 * GetInfo instead build a CalendarCycleInfo and call its Save or Refresh, which call back into
 * SaveToServer or GetFromServer. Every URI starts from one base path; an id is added as the query
 * value "id" and a code as an extra path component.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess.Records
{
    public static class CalendarCycle
    {
        /// <summary>
        /// The caller's info is not saved itself. A copy gets the session and is saved, and only
        /// that returned copy receives the server's reply.
        /// </summary>
        public static CalendarCycleInfo Create(CalendarCycleInfo info, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            else if (String.IsNullOrEmpty(info.Code))
                throw new ArgumentException(Properties.Resources.EIC_NOT_IDENTIFIED, "info");
            if (session == null)
                throw new ArgumentNullException("session");

            // The copy constructor sets Code through the property, which marks Code as modified.
            // With id still 0, IsNew is true, so Save resolves to the base URI and sends POST.
            CalendarCycleInfo newCalendarCycleInfo = new CalendarCycleInfo(info);
            newCalendarCycleInfo.mySession = session;
            newCalendarCycleInfo.Save();
            return newCalendarCycleInfo;
        }

        /// <summary>
        /// Sends PUT with isNew false, so the response body is never read and info keeps whatever
        /// id and values it already had.
        /// </summary>
        public static void Update(int cycleId, CalendarCycleInfo info, Session session)
        {
            if (cycleId < 1)
                throw new ArgumentOutOfRangeException("cycleId");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(cycleId), false, session);
        }

        public static void Update(string code, CalendarCycleInfo info, Session session)
        {
            // The 1–3 character limit is the same one the Code setter enforces. A four-character
            // code is rejected here before any request is made.
            if (String.IsNullOrEmpty(code) || code.Length > 3)
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "code");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(code), false, session);
        }

        public static void Delete(int cycleId, Session session)
        {
            if (cycleId < 1)
                throw new ArgumentOutOfRangeException("cycleId");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(cycleId), session);
        }

        public static void Delete(string code, Session session)
        {
            if (String.IsNullOrEmpty(code) || code.Length > 3)
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "code");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(code), session);
        }

        public static CalendarCycleInfo GetInfo(int cycleId, Session session)
        {
            if (cycleId < 1)
                throw new ArgumentOutOfRangeException("cycleId");
            if (session == null)
                throw new ArgumentNullException("session");

            // Refresh(false) needs IsNew to be false; it is, because id is at least 1 here.
            CalendarCycleInfo info = new CalendarCycleInfo(cycleId, session);
            info.Refresh(false);
            return info;
        }

        public static CalendarCycleInfo GetInfo(string code, Session session)
        {
            if (String.IsNullOrEmpty(code) || code.Length > 3)
                throw new ArgumentException("Code is invalid.", "code");
            if (session == null)
                throw new ArgumentNullException("session");

            // The internal constructor stores the code without marking it modified. IsNew is
            // therefore false, and Refresh resolves the URI through the code path rather than the
            // base path.
            CalendarCycleInfo info = new CalendarCycleInfo(code, session);
            info.Refresh(false);
            return info;
        }

        public static CalendarCycleInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // The reader is built on the base path with neither an id nor a code.
            return new CalendarCycleInfoReader(GetUri(), session);
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    // Only 200 OK counts as success; any other status, 204 included, is turned
                    // into an exception by ProtocolUtil.DecodeError.
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        internal static void SaveToServer(CalendarCycleInfo info, HttpUrl uri, bool isNew, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = isNew ? "POST" : "PUT";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // The writer buffers its output, so it must be closed before SendRequest or the
                // body may be incomplete.
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                info.ToXml(writer);
                writer.Close();

                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);
                    // Only a POST reads the reply, so the server-assigned id reaches info through
                    // FromXml. If the reply has no calcycle element, info is left unchanged and no
                    // error is raised.
                    if (isNew)
                    {
                        using (XmlReader xr = XmlUtil.GetStdReader(resp.GetResponseStream()))
                        {
                            if (xr.ReadToFollowing("calcycle", "http://obnevio.com/namespaces/cr/"))
                                info.FromXml(xr);
                        }
                    }
                }
            }
        }

        internal static void GetFromServer(CalendarCycleInfo info, HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);

                    using (XmlReader xr = XmlUtil.GetStdReader(resp.GetResponseStream()))
                    {
                        // Unlike the POST path, a reply without a calcycle element is treated as
                        // malformed here.
                        if (!xr.ReadToFollowing("calcycle", "http://obnevio.com/namespaces/cr/"))
                            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                        info.FromXml(xr);
                    }
                }
            }
        }

        internal static string ToString(ReviewIntervalUnit action)
        {
            string result = null;
            // Any unit other than these three throws. ToReviewIntervalUnit, by contrast, maps any
            // unknown string to NotApplicable, so the two conversions are not symmetric for bad
            // input.
            switch (action)
            {
                case ReviewIntervalUnit.NotApplicable: result = "N"; break;
                case ReviewIntervalUnit.Day: result = "D"; break;
                case ReviewIntervalUnit.Month: result = "M"; break;
                default: throw new NotSupportedException();
            }
            return result;
        }

        internal static ReviewIntervalUnit ToReviewIntervalUnit(string action)
        {
            if (action == "N") return ReviewIntervalUnit.NotApplicable;
            if (action == "D") return ReviewIntervalUnit.Day;
            if (action == "M") return ReviewIntervalUnit.Month;
            return ReviewIntervalUnit.NotApplicable;
        }

        internal static HttpUrl GetUri(int cycleId)
        {
            HttpUrl uri = GetUri();
            // The id goes in the query rather than the path, so the id and code forms of the URI
            // stay distinct.
            uri.InsertQuery("id", cycleId);
            return uri;
        }

        internal static HttpUrl GetUri(string code)
        {
            HttpUrl uri = GetUri();
            uri.AddPathComponent(code);
            return uri;
        }

        internal static HttpUrl GetUri()
        {
            // The bare base path is the target for POSTing a new cycle and for enumeration.
            HttpUrl uri = new HttpUrl("/+LF/calcycle");
            return uri;
        }
    }
}
