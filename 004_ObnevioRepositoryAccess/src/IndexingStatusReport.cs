using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// A collection of information about the status of the indexer. This includes list of recently documents indexed.
	/// <para>An instance of this class is obtained via the GetIndexingStatus method in the <see cref="Session"/> class.
	/// Call it to refresh the index report. This class is not intended for serialization as the indexing status may
	/// change from the time of serialization to the time it is deserialized.</para>
	/// </summary>
	public sealed class IndexingStatusReport
	{
		/// <summary>
		/// Current status of the indexer.
		/// </summary>
		public IndexingStatus Status { get; private set; }

		/// <summary>
		/// An integer entry ID indicating entry is currently indexing. It returns 0 if the indexer is currently idle.
		/// </summary>
		public int CurrentlyIndexingEntry { get; private set; }

		/// <summary>
		/// An integer entry ID indicating the last entry the indexer ran against. It returns 0 if the indexer has no index.
		/// </summary>
		public int LastIndexedEntry { get; private set; }


		/// <summary>
		/// Each window of one, five and fifteen minutes keeps a document count and a page count.
		/// The two array properties gather them in window order.
		/// </summary>
		private int docIndexedInLastOneMin;
		private int pageIndexedInLastOneMin;
		/// <summary>
		/// Gets and array where [0] is the number of document indexed in the past minute,
		/// [1] is the number of documents indexed in the past five minutes, and
		/// [2] is the number of documents indexed in the past 15 minutes
		/// </summary>
		public int[] RecentDocumentIndexCounts
		{
			// A new array is built on every get, so a caller can change the result without
			// affecting this report.
			get { return new int[] { docIndexedInLastOneMin, docIndexedInLastFiveMin, docIndexedInLastFifteenMin }; }
		}

		private int docIndexedInLastFiveMin;
		private int pageIndexedInLastFiveMin;

		/// <summary>
		/// Gets and array where [0] is the number of page indexed in the past minute,
		/// [1] is the number of pages indexed in the past five minutes, and
		/// [2] is the number of pages indexed in the past 15 minutes
		/// </summary>
		public int[] RecentPageIndexCounts
		{
			get { return new int[] { pageIndexedInLastOneMin, pageIndexedInLastFiveMin, pageIndexedInLastFifteenMin }; }
		}

		private int docIndexedInLastFifteenMin;
		private int pageIndexedInLastFifteenMin;

		/// <summary>
		/// True indicates the indexer is currently merging indexed data.
		/// </summary>
		public bool IsMergingIndex { get; private set; }

		/// <summary>
		/// True indicates the indexer is currently optimizing its index.
		/// </summary>
		public bool IsOptimizingIndex { get; private set; }

		/// <summary>
		/// If the indexer is in optimizing state, this gets a value for completion percentage between 0-100.
		/// </summary>
		public int OptimizationProgress { get; private set; }

		/// <summary>
		/// If the indexer is in optimizing state, this value will be indication the purpose of optimization.
		/// </summary>
		public string OptimizationPurpose { get; private set; }

		/// <summary>
		/// True if no entry is waiting to get indexed.
		/// </summary>
		public bool IsQueueEmpty { get; private set; }

		internal IndexingStatusReport()
		{
			// Starts as an empty string rather than null, so callers can read it before any
			// refresh sets it.
			OptimizationPurpose = "";
		}

		/// <summary>
		/// Fields are overwritten in place. Any element missing from the response keeps its value
		/// from the previous refresh.
		/// </summary>
		internal void Refresh(Session session)
		{
			using (HttpClient.HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/indexstatus")))
			{
				using (HttpClient.HttpResponse response = session.SendRequest(request))
				{
					if (response.StatusCode != System.Net.HttpStatusCode.OK)
					{
						throw ProtocolUtil.DecodeError(response);
					}

					// A body declared as empty is rejected before any parsing.
					if (response.ContentLength == 0) throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					FromXml(reader);
				}
			}
		}

		private void FromXml(XmlReader reader)
		{
			// Elements are matched on local name only, so their namespace is not checked. Unknown
			// elements are passed over.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.LocalName)
					{
						case "index-status":
							// ReadString consumes the element's text, and the next Read continues
							// after it.
							string text = reader.ReadString();
							// Text other than these four words leaves Status unchanged.
							if (text == "down")
							{
								Status = IndexingStatus.Stopped;
							}
							else if (text == "normal")
							{
								Status = IndexingStatus.Idle;
							}
							else if (text == "indexing")
							{
								Status = IndexingStatus.Indexing;
							}
							else if (text == "paused")
							{
								Status = IndexingStatus.Paused;
							}
							break;
						case "index-current-doc":
							// Non-numeric text throws from XmlConvert and aborts the refresh.
							// Fields set before that point stay updated.
							CurrentlyIndexingEntry = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-last-doc":
							LastIndexedEntry = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-doc-one-min":
							docIndexedInLastOneMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-page-one-min":
							pageIndexedInLastOneMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-doc-five-min":
							docIndexedInLastFiveMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-page-five-min":
							pageIndexedInLastFiveMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-doc-fifteen-min":
							docIndexedInLastFifteenMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-page-fifteen-min":
							pageIndexedInLastFifteenMin = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-dumping":
							// The "index-dumping" element is what feeds IsMergingIndex.
							IsMergingIndex = XmlUtil.ToBoolean(reader.ReadString());
							break;
						case "index-optimizing":
							IsOptimizingIndex = XmlUtil.ToBoolean(reader.ReadString());
							break;
						case "index-optimize-progress":
							OptimizationProgress = XmlConvert.ToInt32(reader.ReadString());
							break;
						case "index-optimize-purpose":
							OptimizationPurpose = reader.ReadString();
							break;
						case "index-is-queue-empty":
							IsQueueEmpty = XmlUtil.ToBoolean(reader.ReadString());
							break;
					}
				}
			}
		}
	}
}
