using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Static class used for manipulating EntryLinkType objects, specified by ID.
	/// Allows user to create, edit and delete entry link types from the repository.
	/// </summary>
	public static class EntryLinkType
	{

		/// <summary>
		/// <para>Creates a new <c>EntryLinkTypeInfo</c> object on the repository.</para>
		/// <para>After calling this, <c>EntryLinkTypeInfo</c> has a valid <c>LinkTypeId</c> value.</para>
		/// </summary>
		/// <param name="info">Fields required of the new <c>EntryLinkTypeInfo</c>.</param>
		/// <param name="autoRename">If true, then if a link type with the same source label
		/// already exists on the server, the source label will be renamed until it is unique</param>
		/// <param name="session">Active session to use.</param>
		/// <returns>The new <c>EntryLinkTypeInfo</c>.</returns>
		public static EntryLinkTypeInfo Create(EntryLinkTypeInfo info, bool autoRename, Session session)
		{
			if(info == null) throw new ArgumentNullException("info");
			// A template still bound to a session is rejected; a copy bound to the given session
			// is saved instead.
			if(info.Session != null) throw new InvalidOperationException("Object must not have a session assigned.");
			if(session == null) throw new ArgumentNullException("session");

			EntryLinkTypeInfo newinfo = new EntryLinkTypeInfo(info);
			newinfo.mySession = session;

			if(autoRename)
			{
				bool unique = true;
				int count = 0;
				// Keeps trying names until the server stops reporting a duplicate. Names come from
				// the original label with counter 1, 2 and so on, capped at 63 characters; there
				// is no retry limit.
				while(unique)
				{
					try
					{
						SaveToServer(newinfo, GetUri(), true, session);
						unique = false;
					}
					catch(DuplicateObjectException)
					{
						newinfo.SourceLabel = LFUtil.GetCandidateName(info.SourceLabel, ++count, 63);
					}
				}
			}
			else SaveToServer(newinfo, GetUri(), true, session);
			
			return newinfo;
		}

		
		/// <summary>
		/// Updates an <c>EntryLinkTypeInfo</c> on the repository.
		/// </summary>
		/// <param name="info">Fields that this <c>EntryLinkTypeInfo</c> should hold.</param>
		/// <param name="session">Active session to use.</param>
		/// <param name="linkTypeId">Identifier of linktype to/from which to set/get.</param>
		/// <exception cref="InvalidSessionException">When <c>session</c> has been terminated.</exception>
		public static void Update(int linkTypeId, EntryLinkTypeInfo info, Session session)
		{
			// Link type ids start at 1.
			if(linkTypeId < 1) throw new ArgumentOutOfRangeException("linkTypeId");
			if(info == null) throw new ArgumentNullException("info");
			if(session == null) throw new ArgumentNullException("session");

			SaveToServer(info, GetUri(linkTypeId), false, session);
		}
		
		/// <summary>
		/// Deletes an <c>EntryLinkTypeInfo</c> from the repository given the id.
		/// </summary>
		/// <param name="linkTypeId">Identifier of linktype to/from which to set/get.</param>
		/// <param name="session">Active session to use.</param>
		/// <exception cref="InvalidSessionException">When <c>Session</c> has been terminated.</exception>
		/// <exception cref="ReferenceNotFoundException">When <c>id</c> refers to an object that does 
		/// not exist on the repository.</exception>
		public static void Delete(int linkTypeId, Session session)
		{
			if(linkTypeId < 1) throw new ArgumentOutOfRangeException("linkTypeId");
			if(session == null) throw new ArgumentNullException("session");

			DeleteFromServer(GetUri(linkTypeId), session);
		}
		
		/// <summary>
		/// Gets an <c>EntryLinkTypeInfo</c> from the repository given its id.
		/// </summary>
		/// <param name="linkTypeId">Identifier of linktype to/from which to set/get.</param>
		/// <param name="session">Active session to use.</param>
		/// <returns>Returns the <c>EntryLinkTypeInfo</c> associated with the <c>linkTypeId</c>.</returns>
		/// <exception cref="ReferenceNotFoundException">When <c>linkTypeId</c> does not exist on the repository.</exception>
		/// <exception cref="InvalidSessionException">When <c>Session</c> has been terminated.</exception>
		public static EntryLinkTypeInfo GetInfo(int linkTypeId, Session session)
		{
			if(linkTypeId < 1) throw new ArgumentOutOfRangeException("linkTypeId");
			if(session == null) throw new ArgumentNullException("session");

			EntryLinkTypeInfo info = new EntryLinkTypeInfo(linkTypeId, session);
			info.Refresh(false);
			return info;
		}
		
		/// <summary>
		/// Gets a sequential list of all the linktypes on the repository.
		/// </summary>
		/// <param name="session">Active session to use.</param>
		/// <returns>Returns a reader that can process the results.</returns>
		/// <exception cref="InvalidSessionException">When <c>session</c> has been terminated.</exception>
		public static EntryLinkTypeInfoReader EnumAll(Session session)
		{
			if(session == null) throw new ArgumentNullException("session");
			return new EntryLinkTypeInfoReader(session);
		}

		/// <summary>
		/// Gets an EntryLinkTypeInfo from the server given the URL.
		/// </summary>
		internal static void GetFromServer(EntryLinkTypeInfo info, HttpUrl uri, Session session)
		{
			using (HttpRequest req = session.CreateRequest(uri))
			{
			    using (HttpResponse reqres = session.SendRequest(req))
			    {
			        if (reqres.StatusCode != HttpStatusCode.OK)
			            throw ProtocolUtil.DecodeError(reqres);
			        XmlReader reader = XmlUtil.GetStdReader(reqres.GetResponseStream());
			        // If no linktype element is found, info is left unchanged and no error is
			        // raised.
			        if (reader.ReadToFollowing("linktype", "http://obnevio.com/namespaces/cr/"))
			        {
			            info.FromXml(reader);
			        }
			        reader.Close();
			    }
			}
		}

		/// <summary>
		/// Saves an EntryLinkTypeInfo to the server with another PUT request and the overwrite 
		/// flag set appropriately.
		/// </summary>
		/// <exception cref="DuplicateObjectException">When a link with the same source label already exists.</exception>
		internal static void SaveToServer(EntryLinkTypeInfo info, HttpUrl uri, bool create, Session session)
		{
			using (HttpRequest req = session.CreateRequest(uri))
			{
                req.Method = "PUT";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				((IDictionary<string, object>)req.Headers).Add("Overwrite", create ? "F" : "T");
				var writer = XmlWriter.Create(req.GetRequestStream());
		        info.ToXml(writer, create);
		        // The writer must be closed so the body is flushed before the request is sent.
		        writer.Close();
			    using (HttpResponse reqres = session.SendRequest(req))
			    {
		            if (reqres.StatusCode != HttpStatusCode.Created && reqres.StatusCode != HttpStatusCode.NoContent
		                && reqres.StatusCode != HttpStatusCode.OK)
		                throw ProtocolUtil.DecodeError(reqres);
		            if (create)
		            {
		                // A create must return a body holding the new id; an empty body is
		                // malformed data.
		                if (reqres.ContentLength == 0) throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
		                XmlReader reader = XmlUtil.GetStdReader(reqres.GetResponseStream());
		                if (reader.ReadToFollowing("id", "http://obnevio.com/namespaces/cr/"))
		                {
		                    // Writes the server-given id into the passed info, which Create
		                    // returns.
		                    info.Id = XmlConvert.ToInt32(reader.ReadString());
		                }
		                else throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
		                reader.Close();
		            }
			    }
			}
		}

		/// <summary>
		/// Deletes an EntryLinkTypeInfo from the server with a DELETE request.
		/// </summary>
		/// <exception cref="ReferenceNotFoundException">When the LinkTypeId does not exist on the repository.</exception>
		internal static void DeleteFromServer(HttpUrl uri, Session session)
		{
			using (HttpRequest req = session.CreateRequest(uri))
			{
                req.Method = "DELETE";
			    using (HttpResponse reqres = session.SendRequest(req))
			    {
			        if (reqres.StatusCode != HttpStatusCode.OK && reqres.StatusCode != HttpStatusCode.NoContent)
			            throw ProtocolUtil.DecodeError(reqres);
			    }
			}
		}

		//URI construction

		/// <summary>
		/// Creates a URI that references an EntryLinkTypeInfo.
		/// </summary>
		internal static HttpUrl GetUri()
		{
			return new HttpUrl("/+LF/linktype");
		}

		/// <summary>
		/// Creates a URI that references an EntryLinkTypeInfo.
		/// </summary>
		internal static HttpUrl GetUri(int linkTypeId)
		{
			var uri = GetUri();
			// For example, id 5 adds the query id=5 to /+LF/linktype.
			uri.InsertQuery("id", linkTypeId);
			return uri;
		}

	}
}
