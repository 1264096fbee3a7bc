using System;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Discussions
{
	/// <summary>
	/// A reader of discussion info objects (i.e., a iterator).
	/// </summary>
	public sealed class DiscussionInfoReader : ObnevioObjectReader<DiscussionInfo>
	{
		/// <summary>
		/// session doubles as the open flag: IsClosed is true exactly when it is null, and Close
		/// nulls it last.
		/// </summary>
		private Session session;
		private HttpClient.HttpRequest request;
		private HttpClient.HttpResponse response;
		private XmlReader reader;

		/// <summary>
		/// True when the this object has been closed or disposed of.
		/// </summary>
		public override bool IsClosed
		{
			get { return session == null; }
		}

		internal DiscussionInfoReader(HttpUrl uri, Session session)
		{	
			// If creating the request or the first Reset throws, whatever was already opened is
			// closed before rethrowing, so a half-built reader holds no network resources.
			try
			{
				this.session = session;
				request = session.CreateRequest(uri);
				Reset();
			}
			catch
			{
				if (reader != null)
				{
					reader.Close();
				}

				if (response != null)
				{
					response.Close();
				}

				if (request != null)
				{
					request.Close();
				}

				throw;
			}
		}

		/// <summary>
		/// Closes this object, freeing network resource. It is highly advised that you call this method when you are using
		/// this object as an iterator. Otherwise, disposal of this object might not happen so quickly and you may run
		/// out of network resources.
		/// </summary>
		public override void Close()
		{
			if (!IsClosed)
			{
				current = null;
				if (reader != null)
				{
					reader.Close();
				}
				reader = null;
				if (response != null)
				{
					response.Close();
				}
				response = null;
				// request is closed without a null check because every reader that finished
				// construction has one.
				request.Close();
				request = null;
				session = null;
			}
		}

		/// <summary>
		/// Gets the next available discussion info object and advances the current position of the reader by one.
		/// </summary>
		/// <returns>True if there is another discussion info object left in this reader. False if the reader is currently on the last
		/// discussion info object, or if the collection is empty.</returns>
		public override bool Read()
		{
			if (IsClosed) throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

			// Each call searches forward from the current position for the next discussion
			// element. False means the stream holds no more.
			if (!reader.ReadToFollowing("discussion", XmlUtil.LfNamespace)) return false;

			// A fresh object is created on every call, so a reference to the previous Current is
			// not changed by reading on.
			current = new DiscussionInfo(session);
			current.FromXml(reader);
			return true;
		}

		/// <summary>
		/// Resets the reader by refreshing the collection of discussion info objects. This can be
		/// used to get an updated list of discussion info objects.
		/// </summary>
		public override void Reset()
		{
			if (IsClosed) throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

			if (reader != null)
			{
				reader.Close();
				reader = null;
			}

			if (response != null)
			{
				response.Close();
				response = null;
			}

			// The same request object is sent again, so every Reset fetches an up-to-date list
			// from the server.
			response = session.SendRequest(request);
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
			{
				response.Close();
				throw ProtocolUtil.DecodeError(response);
			}

			reader = XmlUtil.GetStdReader(response.GetResponseStream());
			// The reader is left on the col element, and Read searches past it for discussion
			// entries. A response without col throws MalformedDataException.
			if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace)) throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
			current = null;
		}
	}
}
