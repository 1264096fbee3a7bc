using System;
using System.Xml;


namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Reads a collection of annotations on a page from a <see cref="Session"/>.
	/// </summary>
	/// <remarks>
	/// Incremental Reads into this object will use a little bit of memory until
	/// the object is closed or the document's version number does not change.
	/// </remarks>
	/// <permission cref="AnnotationPermission" class="AnnotationView"/>
	public class PageInfoReader : ObnevioObjectReader<PageInfo>
	{
		/// <summary>
		/// Gets the current closed status of the reader.
		/// </summary>
		/// <value>
		/// A true value if the reader is no longer usable.
		/// </value>
		public override bool IsClosed
		{
			// The reader counts as closed once session_ is null, which Close sets last.
			get { return session_ == null; }
		}

		/// <summary>
		/// For internal constructors.
		/// </summary>
		protected PageInfoReader()
		{
		}

		private PageInfoReader(HttpUrl url, PageSet set, Session session)
		{
			this.set_ = set;

			this.session_ = session;
			// These query parameters are rebuilt the same way in MoveToNextRange.
			url.InsertQuery("l", 1); // long parameters
			url.InsertQuery("op", "pageinfo"); // operation

			if (set != null && set.RangeCount > 0)
			{
				url.InsertQuery("pg", set_[index].ToString());
			}

			// If the request or first response fails, whatever was already opened is closed and
			// the exception still propagates.
			bool ok = false;
			try
			{

				request = session.CreateRequest(url);
				request.Method = "XREPORT";
				request.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
				// Reset sends the request and positions the XML reader on the response.
				this.Reset();
				ok = true;
			}
			finally
			{
				if (!ok)
				{
					if (null != reader)
					{
						reader.Close();
					}
					if (null != response)
					{
						response.Close();
					}
					if (null != request)
					{
						request.Close();
					}
				}
			}

			// Marks the first range as consumed, so MoveToNextRange continues from the next one.
			++index;
		}

		internal PageInfoReader(int entryId, int version, PageSet set, Session session)
			: this(Entry.GetUri(entryId, version), set, session)
		{
			this.entryId =entryId;
			this.version_ = version;
		}

		#region Public Methods

		/// <summary>
		/// Closes the resources associated with this object, and makes the
		/// object unusable.
		/// </summary>
		/// <remarks>
		/// Can be called multiple times without ill-effect.
		/// </remarks>
		public override void Close()
		{
			if (!IsClosed)
			{
				current = null;

				// Every resource is closed before session_ is cleared, so a second call finds
				// IsClosed true and does nothing.
				reader.Close();
				reader = null;

				response.Close();
				response = null;

				request.Close();
				request = null;

				this.session_ = null;
			}
		}

		/// <summary>
		/// Increments the reader's internal position.
		/// </summary>
		/// <returns>
		/// true if the reader successfully advanced to another item,
		/// or false if there are no more objects to read.
		/// </returns>
		public override bool Read()
		{
			if (reader.EOF)
			{
				return false;
			}

			// The page number starts at 0 and is filled in by FromXml.
			PageInfo info = new PageInfo(this.entryId, this.version_, 0, session_);

			// here we can read
			if (info.FromXml(reader))
			{
				current = info;
				return true;
			}
			else if (MoveToNextRange())
			{
				info.FromXml(reader);
				current = info;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resets this reader to its initial position.
		/// </summary>
		public override void Reset()
		{
			if (IsClosed)
			{
				throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
			}

			if (reader != null)
				reader.Close();

			if (null != response)
			{
				response.Close();
			}

			// Reset resends the stored request, so a reset reads the current range again from the
			// start.
			response = session_.SendRequest(request);
			// Any status other than 200 is turned into a decoded protocol exception before the
			// response is closed.
			if ((int)response.StatusCode != 200)
			{
				try
				{
					throw ProtocolUtil.DecodeError(response);
				}
				finally
				{
					response.Close();
				}
			}

			reader = XmlUtil.GetStdReader(new ReportReader(response.GetResponseStream()));
			reader.Read(); // go somewhere.

			current = null;
		}

		#endregion

		private bool MoveToNextRange()
		{
			// Once index equals RangeCount, every range has been requested.
			if (set_ == null || index == set_.RangeCount)
			{
				return false;
			}

			if (reader != null)
			{
				reader.Close();
			}
			if (null != request)
			{
				request.Close();
			}
			if (null != response)
			{
				response.Close();
			}

            HttpUrl url = Entry.GetUri(null, entryId, version_);
			
			url.InsertQuery("l", 1); // long parameters
			url.InsertQuery("op", "pageinfo"); // retrieve page info

			// The pg parameter limits this request to the range at the current index.
			if (set_ != null && set_.RangeCount > index)
			{
				url.InsertQuery("pg", set_[index].ToString());
			}

			// On failure, the resources opened for this range are closed and the exception
			// propagates.
			bool ok = false;
			try
			{
				request = session_.CreateRequest(url);
				request.Method = "XREPORT";
				request.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
				this.Reset();
				ok = true;
			}
			finally
			{
				if (!ok)
				{
					if (null != reader)
					{
						reader.Close();
					}
					if (null != response)
					{
						response.Close();
					}
					if (null != request)
					{
						request.Close();
					}
				}
			}

			// Advances to the next range only after its report opened successfully.
			++index;
			return true;
		}

		#region Members
		/// <summary>
		/// The session also serves as the open flag; a null value means the reader is closed.
		/// </summary>
		private Session session_;
		private Obnevio.HttpClient.HttpRequest request;
		private Obnevio.HttpClient.HttpResponse response;
		private XmlReader reader;
		private int entryId;
		private PageSet set_;
		private int index;
		private int version_;
		#endregion
	}
}
