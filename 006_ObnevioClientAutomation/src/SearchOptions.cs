using System;

namespace Obnevio.ClientAutomation
{
    /// <summary>
    /// Serializable settings for a search; only the query is required.
    /// </summary>
    [Serializable]
    public class SearchOptions
    {
        public SearchOptions()
        {
            // use blank search to copy the search conditions of the active window or previously open Find Document window into the new widow
            this.Query = "";
            // A new window is the default, so a caller must clear this to reuse the active search
            // window.
            this.NewWindow = true;
            // Results and the refinement panel start in the Search pane unless changed.
            this.LeftPaneDisplay = LeftPane.Search;
            // Matches the starting mode used by OpenOptions, and applies only when a single result
            // is opened.
            this.OpenDocumentMode = DocumentOpenType.Default;
        }


        /// <summary>
        /// (Required) The search query to be executed. 
        /// 
        /// Examples: <br/>
        ///     @RESULT=[text=">Example and">] (OR the keyword "Example"), OR <br/>
        ///     ObnevioTags[Comment]="Local"
        /// </summary>
        public string Query { get; set; }


        /// <summary>
        /// True to open the search in a new window, false to launch the search in the search window for the active document, 
        /// or if the process does not have an open document, launch the search in the search window for the active folder.
        /// 
        /// This parameter is true by default.
        /// </summary>
        public bool NewWindow { get; set; }


        /// <summary>
        /// True to open the results if there is only one result; false otherwise.
        /// 
        /// This parameter is false by default.
        /// </summary>
        public bool OpenIfOneResult { get; set; }


        /// <summary>
        /// The mode in which the document should be opened if only one result is found
        /// 
        /// This parameter is Default by default.
        /// </summary>
        public DocumentOpenType OpenDocumentMode { get; set; }


        /// <summary>
        /// True to retrieve result information immediately after the search is exeuted
        /// 
        /// This parameter is false by default.
        /// </summary>
        public bool EagerlyRetrieveResults { get; set; }




        /// <summary>
        /// Determines which pane the the search results (and search refinement side panel)
        /// should initially be displayed in .
        /// </summary>
        public LeftPane LeftPaneDisplay { get; set; }
    }
}
