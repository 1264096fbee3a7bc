/*
 * Sends an entry's freeze and unfreeze requests with custom HTTP methods; freeze carries an XML
 * body holding the reason, unfreeze sends none. Both close their request and response through
 * using blocks, and any status other than 204 is thrown as the error decoded from the response.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
	/// <summary>
	/// Sends the freeze and unfreeze requests for an entry.
	/// </summary>
	internal static class Freeze
	{
		internal static void SendFreezeRequest(HttpUrl uri, string reason, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "XLFFREEZE";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("LF", "freeze", "http://obnevio.com/namespaces/cr/");
				writer.WriteElementString("reason", "http://obnevio.com/namespaces/cr/", reason);
				writer.WriteEndElement();
				// Closing the writer flushes the XML into the request body, so it must happen
				// before the request is sent.
				writer.Close();
				using (HttpResponse response = session.SendRequest(request))
				{
					if ((int)response.StatusCode != 204) throw ProtocolUtil.DecodeError(response);
				}
			}
		}

		internal static void SendUnfreezeRequest(HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "XLFUNFREEZE";
				using (HttpResponse response = session.SendRequest(request))
				{
					if ((int)response.StatusCode != 204) throw ProtocolUtil.DecodeError(response);
				}
			}
		}
	}
}
