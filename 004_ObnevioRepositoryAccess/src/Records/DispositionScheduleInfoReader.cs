using System;


namespace Obnevio.RepositoryAccess.Records
{
	// Implementation Notes
	// Retrieves disp schedules from one of three sources:
	// 1- file plans
	// 2- entry info objects
	// 3- file plan rows
	//
	// Create an HttpRequest to request the disp schedule XML from the server,
	// then reply to the read call.

	/// <summary>
	/// Implements a reader that helps list <see cref="DispositionScheduleInfo"/> objects.
	/// </summary>
	/// <permission cref="RecordsPermission" class="RecordsView"/>	
	public sealed class DispositionScheduleInfoReader : ObnevioObjectReader<DispositionScheduleInfo>
	{
		#region Internals

		internal DispositionScheduleInfoReader(HttpUrl uri, Session session)
		{
			// If the first request fails, CloseAll releases whatever was opened and the exception
			// still propagates.
			bool ok = false;
			try
			{
				this.mysession = session;
				this.request = session.CreateRequest(uri);

				this.Reset();
				ok = true;
			}
			finally
			{
				if (!ok)
				{
					this.CloseAll();
				}
			}
		}
		#endregion

		#region Reader Interface
		/// <summary>
		/// Reports whether the reader is closed or not.
		/// </summary>
		/// <value>
		/// True if the reader has been closed.
		/// </value>
		public override bool IsClosed
		{
			// Closed state is tracked by the session field, which CloseAll clears.
			get { return this.mysession == null; }
		}

		/// <summary>
		/// Closes the reader. This function can be called more than once.
		/// </summary>
		public override void Close()
		{
			this.CloseAll();
		}

		/// <summary>
		/// Advances to the next available object.
		/// </summary>
		/// <returns>
		/// True if another object could be read (the Current property is non-null), or
		/// false if no more objects are available to be read using this reader.
		/// </returns>
		public override bool Read()
		{
			// Reading after Close throws instead of returning false.
			if (IsClosed)
			{
				throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
			}

			// read to the next dispsched
			if (!reader.ReadToFollowing("dispsched", "http://obnevio.com/namespaces/cr/"))
			{
				return false;
			}

			// the new item should be on top of a dispsched tag
			current = new DispositionScheduleInfo(mysession);
			// The reader is positioned on a dispsched element in the Obnevio namespace before it
			// is parsed.
			current.FromXml(reader,false); // read the disposition schedule object
			return true;
		}

		/// <summary>
		/// Resets the object to its initial position.
		/// </summary>
		public override void Reset()
		{
			if (IsClosed)
			{
				throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
			}

			// On a repeat reset, the previous response is closed before the same request is sent
			// again.
			if (response != null) // were resetting this object
			{
				response.Close();
				response = null;
			}
			response = mysession.SendRequest(request);

			// read the headers and figure out which operation needs to be taken
			if ((int)response.StatusCode != 200)
			{
				throw ProtocolUtil.DecodeError(response);
			}

			// read xml from the response stream
			reader = XmlUtil.GetStdReader(response.GetResponseStream());

			// we want to read until the dispsched of these dispschedules
			// if there are none, we still want to retrieve the total count
			if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
			{
				throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
			}

			current = null;
		}
		#endregion

		#region Members
		private Obnevio.HttpClient.HttpRequest request;
		private Obnevio.HttpClient.HttpResponse response;
		private System.Xml.XmlReader reader;
		private Session mysession;
		#endregion

		#region Members Impl
		/// <summary>
		/// Every step is null-checked and fields are cleared afterwards, so calling this again is
		/// harmless. The session is cleared last to mark the reader closed.
		/// </summary>
		private void CloseAll()
		{
			if (reader != null)
			{
				reader.Close();
				reader = null;
			}
			if (request != null)
			{
				request.Close();
				request = null;
			}
			if (response != null)
			{
				response.Close();
				response = null;
			}
			this.mysession = null;
		}
		#endregion

	}
}
