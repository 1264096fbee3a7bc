/*
 * Carries serializable settings for opening a document: the constructor picks the default open
 * style, page 1, the fields tab to start on, and the image, metadata and thumbnail panes combined
 * as flags.
 */
using System;

namespace Obnevio.ClientAutomation
{
    [Serializable]
    public class OpenOptions
    {
        public OpenOptions()
        {
            this.OpenStyle = DocumentOpenType.Default;
            this.PageNumber = 1;
            this.MetadataStartTab = MetadataTab.Fields;
            this.VisiblePanes = DocViewerPane.ImagePane | DocViewerPane.MetadataPane | DocViewerPane.ThumbnailPane;
        }

        public DocumentOpenType OpenStyle { get; set; }
        public int PageNumber { get; set; }
        /// <summary>
        /// The constructor does not set this, so it starts at the enum's zero value.
        /// </summary>
        public MetadataTab MetadataVisibleTabs { get; set; }
        public MetadataTab MetadataStartTab { get; set; }
        public bool ReadOnly { get; set; }
        public DocViewerPane VisiblePanes { get; set; }

        public WindowPosition Position { get; set; }
    }
}
