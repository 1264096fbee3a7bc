using System;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
	/// <summary>
	/// Defines a reader that retrieves a sequence of <see cref="CalendarCycleInfo"/>.
	/// </summary>
	/// <seealso cref="CalendarCycleInfo"/>
	/// <seealso cref="Session.GetCalendarCycles"/>
	/// <seealso cref="ObnevioObjectReader{T}"/>
	/// <remarks>
	/// <para>
	/// The <b>CalendarCycleInfoReader</b> is a lazy iterator over the list of calendar cycles 
	/// defined for the current repository. The reader obtains and processes
	/// service responses incrementally, as requested by the enumerator.
	/// </para>
	/// <para>
	/// A reader is obtained by calling
	/// <see cref="Session.GetCalendarCycles"/>.
	/// </para>
	/// </remarks>
	public sealed class CalendarCycleInfoReader : ObnevioObjectReader<CalendarCycleInfo>
	{
		/// <summary>
		/// Creates a <see cref="CalendarCycleInfoReader"/> object for the specified Session that 
		/// and uses the given URI to obtain a list of <b>XML</b> encoded calendar cycles.
		/// </summary>
		/// <param name="uri">The location of the calendar cycle resource to read.</param>
		/// <param name="session">The current session.</param>
		internal CalendarCycleInfoReader(HttpUrl uri, Session session)
		{
			// The flag stays false until every step succeeds, so any exception from CreateRequest,
			// Reset or the first send releases the request before it escapes.
			bool ok = false;
			try
			{
				// Set before Reset runs, because Reset throws when the session is null and the
				// reader counts as closed.
				mySession = session;
				this.request = session.CreateRequest(uri);
				Reset();
				ok = true;
			}
			finally
			{
				if (!ok)
					if (request != null)
						request.Close();
			}
		}


		/// <summary>
		/// Determines whether the <see cref="CalendarCycleInfoReader"/> is closed.
		/// </summary>
		/// <value>
		///   <b>true</b> if the reader is closed; otherwise, <b>false</b>.
		/// </value>
		/// <seealso cref="Close"/>
		public override bool IsClosed
		{
			get
			{
				// A null session is the closed state, so Close only has to clear it to make Read
				// and Reset refuse further work.
				return (this.mySession == null);
			}
		}


		/// <summary>
		/// Closes the <see cref="CalendarCycleInfoReader"/>.
		/// </summary>
		public override void Close()
		{
			if (!IsClosed)
			{
				if (this.reader != null)
				{
					this.reader.Close();
					this.reader = null;
				}

				if (this.request != null)
				{
					this.request.Close();
					this.request = null;
				}

				if (this.response != null)
				{
					this.response.Close();
					this.response = null;
				}

				// Cleared last so that a second Close call finds the reader closed and does
				// nothing.
				this.mySession = null;
			}
		}


		/// <summary>
		/// Advances the <see cref="CalendarCycleInfoReader"/> to the next calendar cycle.
		/// </summary>
		/// <returns><b>true</b> if the enumerator was successfully advanced to the next element; <b>false</b> if the enumerator has passed the end of the collection.</returns>
		public override bool Read()
		{
			if (IsClosed)
				throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

			// Reads forward in the same stream; once no further calcycle element follows, Read
			// keeps returning false until Reset reissues the request.
			if (!reader.ReadToFollowing("calcycle", XmlUtil.LfNamespace))
				return false;

			current = new CalendarCycleInfo(mySession);
			current.FromXml(reader);
			return true;
		}


		/// <summary>
		/// Sets the <see cref="CalendarCycleInfoReader"/> to its initial position, which is before the first calendar cycle in the collection.
		/// </summary>
		public override void Reset()
		{
			if (IsClosed)
				throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

			if (this.response != null)
			{
				this.response.Close();
				this.response = null;
			}
			// Reset resends the same request and discards any earlier response, so rewinding costs
			// a new round trip to the server.
			this.response = mySession.SendRequest(this.request);
			if (response.StatusCode != System.Net.HttpStatusCode.OK)
				throw ProtocolUtil.DecodeError(this.response);

			reader = XmlUtil.GetStdReader(this.response.GetResponseStream());

			// Find aggregate element
			if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
				throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
			// No cycle is current until the next successful Read.
			current = null;
		}

		private HttpRequest request;
		private HttpResponse response;
		private Session mySession;
		private XmlReader reader;
	}
}
