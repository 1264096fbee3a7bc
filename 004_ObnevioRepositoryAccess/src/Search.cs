using System;
using System.Collections.Generic;
using System.Globalization;
using Obnevio.HttpClient;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a search you may perform on a repository.
    /// </summary>
    public class Search : MarshalByRefObject, IDisposable
    {
        private Session session;                // to communicate with the server
        private string command;
        private string dateFormat = string.Empty;
        /*
         * Because the server will remember our LongOperation object, we don't need to
         * remember all the other information.  As long as we have this
         * object, we can contact the server and rederive all necessary
         * information.
         */
        private LongOperation operation;
        private string parentUuid = "";


        /// <summary>
        /// Gets the <see cref="Session"/>.
        /// </summary>
        public Session Session {
            get { return session; }
        }

        /// <summary>
        /// The search command.
        /// </summary>
        public string Command
        {
            get	{ return command; }
            set 
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Search command argument cannot be null or empty.", "value");
                }
                else
                {
                    command = value;
                }                
            }	
        }

        /// <summary>
        /// Gets or sets the date format that will be used when "date" is the data type. If this data
        /// member is not set, the server format will be used.
        /// </summary>
        public string DateFormat
        {
            get	{ return dateFormat; }
            set 
            {
                if(value == null) throw new ArgumentNullException("value", "Date Format could not be null.");
                dateFormat = value; 
            }	
        }

        /// <summary>
        /// Gets or sets whether the search should be fuzzy.  Fuzzy searches enable approximate matches.
        /// Approximate matches can be controlled using the FuzzyFactor property.
        /// The default value is <see cref="FuzzyType.None"/>.
        /// </summary>
        public FuzzyType FuzzyType { get; set; }

        /// <summary>
        /// Gets or sets the fuzzy factor: the percentage for <see cref="FuzzyType.Percentage"/>
        /// or the number of letters for <see cref="FuzzyType.NumberOfLetters"/>.
        /// </summary>
        public int FuzzyFactor { get; set; }

        /// <summary>
        /// Gets if the search is fuzzy or not. Fuzzy is the opposite of <see cref="FuzzyType.None"/>.
        /// The default value is <c>false</c>.
        /// </summary>
        public bool IsFuzzy
        {
            get 
            { 
                return (this.FuzzyType != Obnevio.RepositoryAccess.FuzzyType.None); 
            }
        }

        /// <summary>
        /// Gets or sets whether the search should includ shortcuts. Set this to <c>true</c> to include
        /// shortcuts to other entries in the repository located within the search scope in the search 
        /// results.
        /// The default value is <c>false</c>.
        /// </summary>
        public bool WillIncludeShortcuts { get; set; }

        /// <summary>
        /// Gets the current <see cref="SearchStatus"/>.
        /// </summary>
        public SearchStatus Status { get; private set; }

        /// <summary>
        /// Gets or sets the number of characters to display in the context view for search results.
        /// This value cannot be less than 79 or greater than 2048.
        /// The default value is 79.
        /// </summary>
        public int ContextHitLength {
            get { return contextHitLen; }
            set { 
                if (value < 79 || value > 2048)
                {
                    throw new ArgumentOutOfRangeException("The value of ContextHitLength must be between 79 and 2048.", "value");
                } 
                contextHitLen = value; 
            }
        }

        private int contextHitLen;

        /// <summary>
        /// Gets or sets the maximum number of full text search results to be returned.
        /// The default value is -1, meaning all full text search results will be returned.
        /// </summary>
        public int FullTextSearchResultLimit {
            get { return ftsResultLimit; }
            set { if (value < -1) throw new ArgumentOutOfRangeException("value"); ftsResultLimit = value; }
        }

        private int ftsResultLimit;

        /// <summary>
        /// Gets or sets the timeout for the search operation.
        /// If the search operation doesn't complete within the timeout period, it will be cancelled.
        /// If multiple queries are being made from an application, it is recommended that this property
        /// be set so that queries don't tie up resources indefinetely.
        /// The value must be greater than 0. The number of seconds to wait for search to complete in the background.
        /// The default timeout value is 600.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set { if (value <= 0) throw new ArgumentOutOfRangeException("value"); timeout = value; }
        }

        private int timeout;

        /// <summary>
        /// The rule is a string representing raw ICU tailoring rules.
        /// ICU tailoring rules provide a method of altering the collation sort order.
        /// http://userguide.icu-project.org/collation/customization
        /// </summary>
        public string ComparisonCollationRule { get; set; }

        /// <summary>
        /// Gets the search ID.
        /// Returns an empty string if the search is not running.
        /// </summary>
        public string SearchUuid {
            // An empty string rather than null, so URLs built from it stay concatenable.
            get { return this.operation == null || !this.operation.IsOpen ? "" : this.operation.Uuid; }
        }

        /// <summary>
        /// Gets if the search is refined or not.
        /// </summary>
        public bool IsRefined { get; private set; }

        /// <summary>
        /// Gets the search ID.
        /// Returns <see cref="Guid.Empty"/> if the search is not running.
        /// </summary>
        public Guid Id {
            get { return this.operation == null || !this.operation.IsOpen ? Guid.Empty : this.operation.Id; }
        }

        /// <summary>
        /// Gets if stemming is enabled or not.
        /// </summary>
        public bool IsStemmingEnabled { get; private set; }

        #region Static Functions

        /// <summary>
        /// Retrieves a running search by its unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the search to retrieve.</param>
        /// <param name="session">The <see cref="Session"/> to the repository.</param>
        /// <returns>
        /// The <see cref="Search"/> object.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// If id is <see cref="Guid.Empty"/> or an invalid search id.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        ///  If session is <c>null</c>.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public static Search Get(Guid id, Session session)
        {
            // Get builds the object through the private constructor, which skips the defaults.
            // Here Timeout is 0, ContextHitLength is 0 and Status is NoSearch until UpdateStatus
            // runs, so re-running this object would send those zero values.
            if (id == Guid.Empty) throw new ArgumentException("id");
            if (session == null) throw new ArgumentNullException("session");
            Search search = new Search();
            search.session = session;
            search.operation = new LongOperation(id, session);
            // This fetches the status immediately, so an unknown id fails here rather than on
            // first use.
            search.UpdateStatus();
            return search;
        }

        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of the Search class.
        /// </summary>
        private Search()
        {
            // defer construction
        }

        /// <summary>
        /// Initializes a new instance of the Search class.
        /// </summary>
        /// <param name="session">The <see cref="Session"/> to the repository.</param>
        /// <exception cref="ArgumentNullException">
        ///  If session is <c>null</c>.
        /// </exception>
        public Search(Session session)
        {
            // These defaults must satisfy the property setters' ranges: 79 is within 79..2048, -1
            // means no limit, and 600 seconds is above 0.
            if (session == null) throw new ArgumentNullException("session");
            this.session = session;
            this.FuzzyType = FuzzyType.None;
            contextHitLen = 79;
            ftsResultLimit = -1;
            Status = SearchStatus.NoSearch;
            timeout = 600;
        }

        /// <summary>
        /// Initializes a new instance of the Search class.
        /// </summary>
        /// <param name="session">The <see cref="Session"/> to the repository.</param>
        /// <param name="command">The search command.</param>
        /// <exception cref="ArgumentException">
        /// command is <c>null</c> or empty.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        ///  If session is <c>null</c>.
        /// </exception>
        public Search(Session session, string command) : this(session)
        {
            if (String.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Search command argument cannot be null or empty.", "command");
            }
            this.command = command;
        }
        #endregion

        /// <summary>
        /// Starts this search running.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The <see cref="Command"/> was not initialized.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If the search is already running or the repository returns other errors.
        /// </exception>    
        public void Run()
        {
            BeginRun(true);
        }

        /// <summary>
        /// Cancels the search.
        /// </summary>
        public void Cancel()
        {
            if (this.operation != null && !this.operation.IsCanceled)
            {
                this.operation.Cancel();
            }
        }

        /// <summary>
        /// Closes the connection to the search on the server. If this is not done when the search
        /// object is disposed of, the search might not be explicitly closed, and other connections to the
        /// repository may not respond until the session termination time has elapsed, or
        /// the client is properly disconnected from the repository.
        /// </summary>
        public void Close()
        {
            // Nothing is sent if the search never ran or was already ended. That makes Close, and
            // so Dispose, safe to call repeatedly.
            if (this.operation != null && this.operation.IsOpen)
            {
                HttpUrl uri = new HttpUrl("/+LF/search/end");
                uri.AddPathComponent(this.operation.Uuid);
                SendEndSearchToServer(uri);
            }
        }

        /// <summary>
        /// Begin to run this search.
        /// </summary>
        /// <param name="waitUntilFinished">if true the request is sent synchronously and waits until search result is returned,
        /// else if false the request is sent asynchronously and mmediately returns the status of the search query</param>
        /// <returns>The long operation of the search.</returns>
        /// <exception cref="InvalidOperationException">
        /// The <see cref="Command"/> was not initialized.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If the search is already running or the repository returns other errors.
        /// </exception>    
        public LongOperation BeginRun(bool waitUntilFinished)
        {
            // A non-null operation means this object already started a search. Refined searches
            // are exempt because RefineSearch leaves them holding an operation, and they still
            // have to be re-run against the parent.
            if (this.operation != null && !IsRefined)
            {
                throw new ObnevioRepositoryException("Search is already running.");
            }

            if (String.IsNullOrEmpty(command))
            {
                throw new System.InvalidOperationException("Search command is not set yet.");
            }
            return SendSearchRequestToServer(waitUntilFinished);
        }

        /// <summary>
        /// Returns a search which is the refinement of this search.
        /// The returned search is running on server already and it's executed asynchernously.
        /// </summary>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>   
        public Search RefineSearch()
        {
            // The new search inherits only the session. Command, fuzzy settings, limits and
            // timeout come back as constructor defaults, so callers must set the command before
            // calling BeginRun on the refinement.
            Search search = new Search(this.session);
            search.IsRefined = true;
            search.parentUuid = SearchUuid;
            // SearchUuid is empty when this search is not open, so the URL then ends at "refine/"
            // with no id.
            HttpUrl uri = new HttpUrl("/+LF/search/refine/" + SearchUuid);
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "POST";
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // ParseResponse fills the new search's operation, not this one's. This search
                    // keeps its own server-side operation.
                    ParseResponse(response, search);
                    return search;
                }
            }
        }

        /// <summary>
        /// Update the search status from the server.
        /// </summary>
        /// <returns>The current search status.</returns>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public SearchStatus UpdateStatus()
        {
            // A null or cancelled operation is reported as Canceled without contacting the server.
            // A search that was never run therefore reads Canceled here, not NoSearch.
            if (this.operation != null && !this.operation.IsCanceled)
            {
                return UpdateSearchStatusFromServer();
            }
            
            Status = SearchStatus.Canceled;
            return Status;
        }

        /// <summary>
        /// Gets summary statistics about this search.
        /// </summary>
        /// <returns>The search statistics.</returns>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public SearchStatistics GetSummaryStats()
        {
            return GetSummaryStats(SearchStatistics.Flags.All);
        }

        /// <summary>
        /// Gets summary statistics about this search.
        /// </summary>
        /// <param name="flags">The statistics flags to be requested.</param>
        /// <returns>The search statistics.</returns>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public SearchStatistics GetSummaryStats(SearchStatistics.Flags flags)
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            return new SearchStatistics(this, flags, session);
        }

        /// <summary>
        /// Gets the current search results as usable object that contains entries
        /// which satisfy the search criteria.
        /// </summary>
        /// <param name="settings">The <see cref="SearchListingSettings"/></param>
        /// <returns>The listing of search results.</returns>
        /// <exception cref="ArgumentNullException">
        /// settings is <c>null</c>.
        /// </exception>
        public SearchResultListing GetResultListing(SearchListingSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            return new SearchResultListing(this, settings);
        }

        /// <summary>
        /// Prefetches specified number of search result entries.
        /// </summary>
        /// <param name="settings">The listing settings</param>
        /// <param name="preload">
        /// The number of entries to prefetch, must be more than 0.
        /// </param>
        /// <returns>The listing of search results.</returns>
        /// <exception cref="ArgumentNullException">
        /// settings is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// preload value is less than one.
        /// </exception>
        public SearchResultListing GetResultListing(SearchListingSettings settings, int preload)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (preload < 1) throw new ArgumentOutOfRangeException("preload");
            return new SearchResultListing(this, settings, preload);
        }

        /// <summary>
        /// Gets a context hit listing for a document by its entry ID.
        /// </summary>
        /// <param name="entryId">The entry id of the document whose hits we want to get.</param>
        /// <returns>The context hit listing.</returns>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        public ContextHitListing GetContextHitListing(int entryId)
        {
            return GetContextHitListing(entryId, HITS_TO_PRELOAD);
        }

        /// <summary>
        /// Prefetches specified number of context hit listings.
        /// </summary>
        /// <param name="entryId">The id of the document whose ctx hits we want to get.</param>
        /// <param name="rowsToPreload">
        /// The number of entries to prefetch, must be more than 0.
        /// </param>
        /// <returns>The listing of context hits.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// rowsToPreload value is less than one.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        public ContextHitListing GetContextHitListing(int entryId, int rowsToPreload)
        {
            if (rowsToPreload < 1) throw new ArgumentOutOfRangeException("rowsToPreload");

            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // The false argument and rowsToPreload go straight to ContextHitListing. The default
            // rowsToPreload is HITS_TO_PRELOAD, which is 50.
            return new ContextHitListing(Id, false, entryId, rowsToPreload, session);
        }

        /// <summary>
        /// Gets the page of a document highlights that appear before pageNumber.
        /// </summary>
        /// <returns>The context hit page.</returns>
        /// <param name="entryId">The entry ID of the document</param>
        /// <param name="pageNumber">The current page number. This should be a 0 or higher.</param>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// entryId is negative or zero, or pageNumber is negative.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public int GetPreviousContextHitPage(int entryId, int pageNumber)
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (pageNumber < 0)
            {
                throw new ArgumentOutOfRangeException("pageNumber");
            }
            return GetContextHitPage(entryId, pageNumber, false);
        }

        /// <summary>
        /// Gets the page of a document highlights that appear after the pageNumber.
        /// </summary>
        /// <returns>The context hit page.</returns>
        /// <param name="entryId">The entry ID of the document</param>
        /// <param name="pageNumber">The current page number. This should be a 0 or higher.</param>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// entryId is negative or zero, or pageNumber is negative.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>       
        public int GetNextContextHitPage(int entryId, int pageNumber)
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (pageNumber < 0)
            {
                throw new ArgumentOutOfRangeException("pageNumber");
            }
            return GetContextHitPage(entryId, pageNumber, true);
        }

        /// <summary>
        /// Gets highlighted document text from the first page of a document.
        /// </summary>
        /// <returns>
        /// The reader over the hit highlights.
        /// </returns>
        /// <param name="entryId">The entry id of the document.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The entryId is less than 1.
        /// </exception>
        public SearchHitHighlightReader GetHitHighlights(int entryId)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            // Starts at page 1. Unlike the paged overload, this one does not check that the search
            // is running before building the reader.
            return new SearchHitHighlightReader(this, entryId, 1, 0, -1, session);
        }

        /// <summary>
        /// Gets highlighted document text from a particular document. These extents can be used
        /// in conjunction with <see cref="Annotation.StampSnapshot(int,int,TextHilite)"/> or
        /// <see cref="Annotation.StampSnapshot(int,int,TwainImage,TextHilite)"/> in order to change the
        /// color of text view hits inside of an image.
        /// </summary>
        /// <param name="entryId">Entry ID of the document.</param>
        /// <param name="pageNumber">The current page number. This should be 1 or higher.</param>
        /// <returns>
        /// The reader over the hit highlights.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The entryId is less than  1.
        /// The pageNumber is less than 1.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        public SearchHitHighlightReader GetHitHighlights(int entryId, int pageNumber)
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (pageNumber < 1)
            {
                throw new ArgumentOutOfRangeException("pageNumber");
            }
            return new SearchHitHighlightReader(this, entryId, pageNumber, 0, -1, session);
        }

        /// <summary>
        /// Gets the number of hits (i.e. matches) contained in this search.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public int GetHitCount()
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            // docid=-1 asks for the count across the whole search rather than one document. A
            // reply without a hit-count element yields 0 instead of an error.
            string uri = "/+LF/search/hitcount/" + operation.Uuid + "?docid=-1";
            using (HttpRequest request = session.CreateRequest(new HttpUrl(uri)))
            {
                request.Method = "GET";
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                    {
                        if (reader.ReadToFollowing("hit-count", CrNamespaceUri))
                        {
                            return reader.ReadElementContentAsInt();
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets a list of all property IDs that contain the word in the query.
        /// </summary>
        /// <returns>
        /// Returns the list of property IDs (for example the field ID for custom fields). 
        /// If no hits exist, this will return an empty list.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The entryId is less than 1.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public IList<int> GetAllFieldHits(int entryId)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }

            // The entry id is formatted with the invariant culture so that digits are never
            // localized in the query string.
            string uri = "/+LF/search/prophit/" + operation.Uuid + "?docid=" + entryId.ToString(CultureInfo.InvariantCulture);
            using (HttpRequest request = this.Session.CreateRequest(new HttpUrl(uri)))
            {
                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    List<int> results = new List<int>();

                    if (reader.ReadToFollowing("prop-hits", CrNamespaceUri))
                    {
                        while (reader.ReadToFollowing("propid", CrNamespaceUri))
                        {
                            results.Add(reader.ReadElementContentAsInt()); // populate list
                        }
                    }
                    else
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    reader.Close();
                    return results;
                }
            }
        }

        /// <summary>
        /// Indicates if there are additional search results that the client hasn't retrieved yet.
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if there are additional search results available; otherwise returns <c>false</c>.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public bool HasMoreFullTextSearchResults()
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }
            HttpUrl uri = new HttpUrl("/+LF/search/hasmoreftsresult/" + SearchUuid);
            using (HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("has-more-fts-result", CrNamespaceUri))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    // Only the exact text "1" means more results. Anything else, including
                    // whitespace or an empty element, reads as false.
                    return reader.ReadString() == "1";
                }
            }
        }

        /// <summary>
        /// Gets the search execution plan.
        /// </summary>
        /// <returns>Search execution plan.</returns>
        /// <exception cref="InvalidOperationException">
        /// The search has not yet run.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        public string GetExecutionPlan()
        {
            if (Id == Guid.Empty)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (session == null)
            {
                throw new NoConnectionException();
            }
            HttpUrl uri = new HttpUrl("/+LF/search/executionplan/" + SearchUuid);
            using (HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("search-execution-plan", CrNamespaceUri))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    return reader.ReadString();
                }
            }
        }

        /// <summary>
        /// Gets the estimated search execution plan.
        /// </summary>
        /// <returns>Estimated search execution plan.</returns>
        /// <exception cref="NoConnectionException">
        /// Not connected to the repository.
        /// </exception>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If the command was not set or the repository returns other errors.
        /// </exception>    
        public string GetEstimatedExecutionPlan()
        {
            if (session == null)
            {
                throw new NoConnectionException();
            }
            if (string.IsNullOrEmpty(command))
            {
                throw new ObnevioRepositoryException(Properties.Resources.EIC_SEARCH_COMMAND_NOT_SET);
            }
            HttpUrl uri = new HttpUrl("/+LF/search/estimatedexecutionplan");

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The body must be fully written and the writer closed before SendRequest, or the
                // request would go out truncated.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                // The estimate always asks the server to wait for completion before responding.
                ComposeRequest(writer, true);
                writer.Close();
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("search-execution-plan", CrNamespaceUri))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    return reader.ReadString();
                }
            }
        }

        /// <summary>
        /// Closes the search on the server.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }

        #region Private Implementations
        /// <summary>
        /// Sends request to end the search on the server to prevent resource leakage.
        /// </summary>
        /// <param name="uri">The URI to which we will make the request.</param>
        private void SendEndSearchToServer(HttpUrl uri)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "POST";
                using (HttpResponse response = session.SendRequest(request))
                {
                    // On failure the local operation is still closed before throwing, so IsOpen
                    // goes false. A later Close will then not resend the end request.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        this.operation.Close();
                        throw ProtocolUtil.DecodeError(response);
                    }
                    // The id is cleared before the reference is dropped, which also invalidates
                    // other holders of the same LongOperation object.
                    this.operation.Id = Guid.Empty;
                    this.operation = null;
                }
            }
        }

        /// <summary>
        /// Updates the current search status from the server.
        /// </summary>
        /// <returns>The current search status.</returns>
        private SearchStatus UpdateSearchStatusFromServer()
        {
            // Refresh pulls progress and error state from the server. A non-success code sets
            // Status to Error and then throws, so callers see both.
            this.operation.Refresh();
            if (this.operation.ErrorCode != 0)
            {
                Status = SearchStatus.Error;
                throw new ObnevioRepositoryException(this.operation.ErrorCode);
            }

            // Only exactly 100 percent counts as Done. Any other value, including an out-of-range
            // one, reads as InProgress.
            if (this.operation.PercentComplete == 100)
            {
                Status = SearchStatus.Done;
            }
            else
            {
                Status = SearchStatus.InProgress;
            }

            return Status;
        }

        /// <summary>
        /// Sends the search request to the server. This function then updates the long
        /// operation object and returns it.
        /// </summary>
        /// <param name="waitUntilFinished">if true the request is sent synchronously and waits until search result is returned,
        /// else if false the request is sent asynchronously and mmediately returns the status of the search query</param>
        /// <returns>The long operation of the search.</returns>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        private LongOperation SendSearchRequestToServer(bool waitUntilFinished)
        {
            // A refined search posts to the refine path of the parent's UUID, which RefineSearch
            // captured when it built this object. A plain search posts to execute. Both expect 202
            // Accepted, not 200.
            if (IsRefined)
            {
                Close();
            }
            HttpUrl uri = new HttpUrl(IsRefined
                                          ? "/+LF/search/refine/" + parentUuid
                                          : "/+LF/search/execute");
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "SEARCH";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                ComposeRequest(writer, waitUntilFinished);
                writer.Close();

                // Status moves to InProgress before the request is sent. If the server does not
                // answer 202, it drops to Error before the decoded exception is thrown, so a
                // failed start never leaves Status at NoSearch.
                Status = SearchStatus.InProgress;
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
                    {
                        Status = SearchStatus.Error;
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // ParseResponse replaces this.operation with a fresh LongOperation built from
                    // the returned id. Status is then refreshed only in the synchronous case; an
                    // asynchronous caller must poll UpdateStatus.
                    ParseResponse(response, this);
                    if (waitUntilFinished)
                    {
                        UpdateStatus();
                    }
                    return operation;
                }
            }
        }

        /// <summary>
        /// Gets  the page of a document highlights that appear before/after pageNumber,
        /// depending on the value of next.
        /// </summary>
        /// <returns>The context hit page.</returns>
        /// <param name="entryId">The entry ID of the document.</param>
        /// <param name="pageNumber">The current page number. This should be a 0 or higher.</param>
        /// <param name="next">A flag to specify whether the returned context hit page should be
        /// the next page or the previous page.</param>
        /// <exception cref="MalformedDataException">
        /// If there is a persistent problem communicating with the server.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If user is not authorized to access the repository.
        /// </exception>
        /// <exception cref="System.Security.Authentication.AuthenticationException">
        /// Could not authenticate session.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// If repository returns other errors.
        /// </exception>    
        private int GetContextHitPage(int entryId, int pageNumber, bool next)
        {
            HttpUrl uri = new HttpUrl("/+LF/search/contexthitpage/" + SearchUuid);
            uri.InsertQuery("docid", entryId.ToString(CultureInfo.InvariantCulture));
            uri.InsertQuery("pagenum", pageNumber.ToString(CultureInfo.InvariantCulture));
            // The next flag decides the direction: 1 means after pageNumber, 0 means before. The
            // two public wrappers differ only in this value.
            uri.InsertQuery("next", next ? "1" : "0");
            using (HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("pagenum", CrNamespaceUri))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    // XmlConvert throws FormatException on non-integer content, not
                    // MalformedDataException.
                    return XmlConvert.ToInt32(reader.ReadString());
                }
            }
        }

        /// <summary>
        /// Composes the search request which is sent to the Web Service.
        /// </summary>
        /// <param name="writer">The XmlWriter that will write the XML to the request stream.</param>
        /// <param name="waitUntilFinished">Whether the server should finish the search before responding.</param>
        private void ComposeRequest(XmlWriter writer, bool waitUntilFinished)
        {
            writer.WriteStartElement("D", "searchrequest", "DAV:");
            // This declares the LF prefix on the root so that child elements written with the LF
            // prefix reuse this namespace.
            writer.WriteAttributeString("LF", "xmlns", CrNamespaceUri, "");
            // Each branch always writes all three fuzzy elements, filling unused ones with
            // placeholder values. Percentage sends mode 1 with FuzzyFactor as the percentage;
            // NumberOfLetters sends mode 2 with FuzzyFactor as the letter count. For example,
            // NumberOfLetters with FuzzyFactor 2 gives 2, 1, 2.
            if (this.FuzzyType == FuzzyType.Percentage)
            {
                writer.WriteElementString("LF", "fuzzy-search", CrNamespaceUri,
                    1.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("LF", "fuzzy-percentage", CrNamespaceUri,
                    FuzzyFactor.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("LF", "fuzzy-letter-number", CrNamespaceUri,
                    "0");
            }
            else if (this.FuzzyType == FuzzyType.NumberOfLetters)
            {
                writer.WriteElementString("LF", "fuzzy-search", CrNamespaceUri,
                    2.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("LF", "fuzzy-percentage", CrNamespaceUri,
                    "1");
                writer.WriteElementString("LF", "fuzzy-letter-number", CrNamespaceUri,
                    FuzzyFactor.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteElementString("LF", "fuzzy-search", CrNamespaceUri,
                    0.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("LF", "fuzzy-percentage", CrNamespaceUri,
                    "1");
                writer.WriteElementString("LF", "fuzzy-letter-number", CrNamespaceUri,
                    "0");
            }
            // This is sent even when empty, since DateFormat can never be null.
            writer.WriteElementString("LF", "date-format", CrNamespaceUri, dateFormat);
            writer.WriteStartElement("query", CrNamespaceUri);
            // The command goes out via WriteRaw after XmlUtil.EncodeString, so the writer does no
            // escaping of its own here.
            writer.WriteRaw(XmlUtil.EncodeString(command));
            writer.WriteEndElement();
            writer.WriteElementString("LF", "context-hit-length", CrNamespaceUri,
                contextHitLen.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "fts-result-limit", CrNamespaceUri,
               ftsResultLimit.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "wait-until-finished", CrNamespaceUri,
                waitUntilFinished ? "1" : "0");
            writer.WriteElementString("LF", "timeout", CrNamespaceUri,
                timeout.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "include-shortcut", CrNamespaceUri,
                WillIncludeShortcuts ? "1" : "0");
            writer.WriteElementString("LF", "enable-stemming", CrNamespaceUri,
                IsStemmingEnabled ? "1" : "0");
            // The collation element is omitted entirely when no rule is set.
            if (!string.IsNullOrEmpty(ComparisonCollationRule))
            {
                writer.WriteElementString("LF", "comparison-collation", CrNamespaceUri, ComparisonCollationRule);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Parses the search HTTP response, assigning the response to <paramref name="search"/> object.
        /// </summary>
        /// <param name="response">The <see cref="HttpResponse"/> object returned by the server.</param>
        /// <param name="search">The <see cref="Search"/> object.</param>
        private static void ParseResponse(HttpResponse response, Search search)
        {
            XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
            LongOperationInfo opInfo = new LongOperationInfo(reader);
            // The operation is assigned before CheckStatus runs. If CheckStatus throws, the search
            // still holds a live operation that Close can end on the server.
            search.operation = new LongOperation(opInfo.Id, search.session);
            opInfo.CheckStatus();
        }
        #endregion

        #region Constants
        /// <summary>
        /// The XML namespace of the repository protocol elements.
        /// </summary>
        private const string CrNamespaceUri = "http://obnevio.com/namespaces/cr/";

        /// <summary>
        /// The default value for Hits to Preload and is <c>50</c>.
        /// </summary>
        public static readonly int HITS_TO_PRELOAD = 50;
        #endregion
    }
}
