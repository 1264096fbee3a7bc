/*
 * Reads and writes stamp objects on the server over HTTP. Each public method checks its arguments
 * and builds a URL, either by numeric id or by public or personal name. It then hands off to
 * GetFromServer, SaveToServer or DeleteFromServer, which send the request through the Session and
 * turn any unexpected status into an exception via ProtocolUtil.DecodeError. Creation works on a
 * session-bound clone, and the server's reply is parsed back into that clone before it is
 * returned. Listing methods return a StampInfoReader over the public or personal collection URL
 * instead of fetching immediately.
 */
using System;
using System.Xml;
using System.Globalization;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
	//# CommentStamp-Begin
	public static class Stamp
	{
		#region "Static create/update/delete"

		// creates a new public or personal stamp
		public static StampInfo Create(StampInfo info, bool autoRename, Session session)
		{
            if (info == null) throw new ArgumentNullException("info");
            // The caller's object must not be bound to a session; the clone receives the session
            // instead, so the caller's instance is left unbound and unchanged.
            if (info.Session != null) throw new InvalidOperationException("Object must not have a session assigned.");
            if (session == null) throw new ArgumentNullException("session");

            // clone the stamp object to send to the server
            StampInfo clonedInfo = new StampInfo(info);
            clonedInfo.mySession = session;

            // With autoRename, every DuplicateObjectException from the save triggers another
            // attempt under a new candidate name. The loop has no attempt limit: it ends only on
            // success or when a different exception escapes.
            if (autoRename)
            {
                bool retry = true;
                int attempt = 0;
                while (retry)
                {
                    try
                    {
                        // The URL is rebuilt on every pass so that a renamed clone is saved under
                        // its new name in the path.
                        SaveToServer(clonedInfo, clonedInfo.IsPublic ? GetUriPublic(clonedInfo.Name) : GetUriPersonal(clonedInfo.Name), true, session);
                        retry = false;
                    }
                    catch (DuplicateObjectException)
                    {
                        // Candidates always derive from the original info.Name, not the previous
                        // candidate, with attempt counting 1, 2, 3 and 63 passed through as a
                        // limit to GetCandidateName.
                        clonedInfo.Name = LFUtil.GetCandidateName(info.Name, ++attempt, 63);
                    }
                }
            }
            else
            {
                SaveToServer(clonedInfo, clonedInfo.IsPublic ? GetUriPublic(clonedInfo.Name) : GetUriPersonal(clonedInfo.Name), true, session);
            }

            // On success the clone holds whatever SaveToServer parsed from the creation response.
            return clonedInfo;
		}

		// updates the stamp with the given id
		public static void Update(int stampId, StampInfo info, Session session)
		{
            if (stampId < 1) throw new ArgumentOutOfRangeException("stampId");
			if (info == null) throw new ArgumentNullException("info");
			if (session == null) throw new ArgumentNullException("session");
			// Updates use create=false, which sends Overwrite T, expects 200 and leaves info
			// untouched by the response.
			SaveToServer(info, GetUri(stampId), false, session);
		}

		// deletes the stamp with the given id
		public static void Delete(int stampId, Session session)
		{
            if (stampId < 1) throw new ArgumentOutOfRangeException("stampId");
			if (session == null) throw new ArgumentNullException("session");
			// Deletion by id; DeleteFromServer accepts either 200 or 204 as success.
			DeleteFromServer(GetUri(stampId), session);
		}

		// deletes the named public stamp
		public static void DeletePublic(string stampName, Session session)
		{
			if (string.IsNullOrEmpty(stampName)) throw new ArgumentException("Stamp name cannot be null or empty.", "stampName");
			if (session == null) throw new ArgumentNullException("session");
			DeleteFromServer(GetUriPublic(stampName), session);
		}

		// deletes the named personal stamp
		public static void DeletePersonal(string stampName, Session session)
		{
			if (string.IsNullOrEmpty(stampName)) throw new ArgumentException("Stamp name cannot be null or empty.", "stampName");
			if (session == null) throw new ArgumentNullException("session");
			DeleteFromServer(GetUriPersonal(stampName), session);
		}

		#endregion

		#region "Static get info"

		// returns the stamp with the given id
		public static StampInfo GetInfo(int stampId, Session session)
		{
            if (stampId < 1) throw new ArgumentOutOfRangeException("stampId");
			if (session == null) throw new ArgumentNullException("session");
			StampInfo info = new StampInfo(session);
			// The new StampInfo is bound to the session and filled in place from the response XML.
			GetFromServer(info, GetUri(stampId), session);
			return info;
		}

		// returns the named public stamp
		public static StampInfo GetInfoPublic(string stampName, Session session)
		{
			if (string.IsNullOrEmpty(stampName)) throw new ArgumentException("Stamp name cannot be null or empty.", "stampName");
			if (session == null) throw new ArgumentNullException("session");
			StampInfo info = new StampInfo(session);
			GetFromServer(info, GetUriPublic(stampName), session);
			return info;
		}

		// returns the named personal stamp
		public static StampInfo GetInfoPersonal(string stampName, Session session)
		{
			if (string.IsNullOrEmpty(stampName)) throw new ArgumentException("Stamp name cannot be null or empty.", "stampName");
			if (session == null) throw new ArgumentNullException("session");
			StampInfo info = new StampInfo(session);
			GetFromServer(info, GetUriPersonal(stampName), session);
			return info;
		}

		#endregion

		#region "Static get lists"

		// returns all the public stamps
		public static StampInfoReader EnumPublicStamps(Session session)
		{
			if (session == null) throw new ArgumentNullException("session");
			// No request is sent here; the reader is only given the collection URL and session.
			return new StampInfoReader(GetUriPublic(), session);
		}

		// returns all the personal stamps
		public static StampInfoReader EnumPersonalStamps(Session session)
		{
			if (session == null) throw new ArgumentNullException("session");
			return new StampInfoReader(GetUriPersonal(), session);
		}

		#endregion

		#region "Support methods"

		// sends the request and parses the response into the object
		internal static void GetFromServer(StampInfo info, HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				using (HttpResponse resp = session.SendRequest(request))
				{
					// Only 200 counts as success; any other status is decoded into an exception.
					if ((int)resp.StatusCode != 200) throw ProtocolUtil.DecodeError(resp);
					XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
					// Skips forward to the first element named publicstamp or personalstamp in the
					// repository namespace so FromXml starts on the stamp element rather than on
					// the document prolog.
					while (!reader.EOF)
					{
						if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
							&& (reader.LocalName == "publicstamp" || reader.LocalName == "personalstamp"))
						{
							break;
						}
						reader.Read();
					}
					info.FromXml(reader);
					reader.Close();
				}
			}
		}

		// sends the data to the server
		internal static void SaveToServer(StampInfo info, HttpUrl uri, bool create, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				// Both create and update use PUT against the item URL; the Overwrite header
				// distinguishes them.
				request.Method = "PUT";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				// Per the WebDAV Overwrite header, F asks the server not to replace an existing
				// resource and T permits replacement.
				request.Headers.Add("Overwrite", create ? "F" : "T");
				// The whole XML body is written and the writer closed, which flushes it to the
				// request stream, before the request is sent.
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				info.ToXml(writer, create);
				writer.Close();
				using (HttpResponse resp = session.SendRequest(request))
				{
					// Creation expects 201 Created, update expects 200; any other code is decoded
					// into an exception.
					if ((int)resp.StatusCode != (create ? 201 : 200)) throw ProtocolUtil.DecodeError(resp);
					// if we just created the stamp we should read back the response
					if (create)
					{
						// Same scan as GetFromServer, so the clone picks up fields assigned by the
						// server during creation.
						XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
						while (!reader.EOF)
						{
							if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
								&& (reader.LocalName == "publicstamp" || reader.LocalName == "personalstamp"))
							{
								break;
							}
							reader.Read();
						}
						info.FromXml(reader);
						reader.Close();
					}
				}
			}
		}

		internal static void DeleteFromServer(HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "DELETE";
				using (HttpResponse resp = session.SendRequest(request))
				{
					// Either 200 or 204 No Content counts as a successful delete.
					if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 204) throw ProtocolUtil.DecodeError(resp);
				}
			}
		}

		// builds the uri for the public stamps
		internal static HttpUrl GetUriPublic()
		{
			return new HttpUrl("/+LF/stamp/public");
		}

		// builds the uri for the personal stamps
		internal static HttpUrl GetUriPersonal()
		{
			return new HttpUrl("/+LF/stamp/personal");
		}

		// builds the uri for the identified stamp
		internal static HttpUrl GetUri(int stampId)
		{
			HttpUrl url = new HttpUrl("/+LF/stamp");
			url.InsertQuery("id", stampId.ToString(CultureInfo.InvariantCulture));
			// Item URLs by id and by name carry the l=1 query; the collection URLs do not.
			url.InsertQuery("l", "1");
			return url;
		}

		// builds the uri for the named public stamp
		internal static HttpUrl GetUriPublic(string stampName)
		{
			HttpUrl url = new HttpUrl("/+LF/stamp/public");
			// The stamp name goes into the path as its own component under the public or personal
			// collection.
			url.AddPathComponent(stampName);
			url.InsertQuery("l", "1");
			return url;
		}

		// builds the uri for the named personal stamp
		internal static HttpUrl GetUriPersonal(string stampName)
		{
			HttpUrl url = new HttpUrl("/+LF/stamp/personal");
			url.AddPathComponent(stampName);
			url.InsertQuery("l", "1");
			return url;
		}

		#endregion

	}
	//# CommentStamp-End
}
