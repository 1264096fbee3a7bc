/*
 * Two IImageSource implementations hand a page image to the exporter. PageImage reads the image
 * part of a repository page and carries render settings its caller sets after construction. Its
 * annotation list is built on the first GetAnnotations call and cached, and NeedTruecolor reads
 * that same list. ThumbnailImage serves a stored thumbnail's bytes from memory, with no rotation,
 * annotations, crop or watermarks.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// A page's image in the repository, with the export settings to render it with.
    /// </summary>
    internal class PageImage : IImageSource
    {
        private PageInfo pageInfo;
        /// <summary>
        /// Null until the first GetAnnotations call and never rebuilt, so setting the flags or
        /// Exporter later has no effect once it is filled.
        /// </summary>
        private List<AnnotationBase> annotations;

        public PageImage(IDocumentContents document, PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public DocumentExporter Exporter { get; set; }
        public bool BlackoutRedactions { get; set; }
        public bool IncludeAnnotations { get; set; }
        public LfRectangle CropRectangle { get; set; }
        public int WatermarkItensity { get; set; }
        public IList<WatermarkSpecification> Watermarks { get; set; }

        public PageRotation Rotation
        {
            get { return pageInfo.ImageRotation; }
        }

        /// <summary>
        /// Annotations other than redactions are drawn in color.
        /// </summary>
        public bool NeedTruecolor
        {
            // Going through GetAnnotations fills the cache. For example, one redaction plus one
            // sticky note counts 1, so truecolor is needed; redactions alone count 0.
            get { return GetAnnotations().Count(a => a.AnnotationType != AnnotationType.Redaction) != 0; }
        }

        public long ImageDataSize
        {
            get { return pageInfo.ImageDataSize; }
        }

        public object Source
        {
            get { return pageInfo; }
        }

        /// <summary>
        /// The annotations to burn into the image: redactions when BlackoutRedactions is set, the
        /// others when IncludeAnnotations is, less the exporter's excluded types. Read once.
        /// </summary>
        public ICollection<AnnotationBase> GetAnnotations()
        {
            if (annotations == null)
            {
                annotations = new List<AnnotationBase>();
                // With both flags off the list stays empty, and the page's annotations are never
                // read.
                if (IncludeAnnotations || BlackoutRedactions)
                {
                    annotations.AddRange(pageInfo.GetAnnotations());
                    // Exporter is dereferenced here, so it must be set before the first call that
                    // has either flag on. Its exclusions run before the flag-based removal below.
                    Exporter.FilterOutAnnotation(annotations);
                    // For example, with BlackoutRedactions true and IncludeAnnotations false, a
                    // redaction is kept and a highlight is dropped.
                    annotations.RemoveAll(a => a.AnnotationType == AnnotationType.Redaction ? !BlackoutRedactions : !IncludeAnnotations);
                }
            }
            return annotations;
        }

        public Stream GetStream()
        {
            return pageInfo.ReadPagePart(PagePart.Image);
        }
    }

    /// <summary>
    /// A page thumbnail, exported as it is stored.
    /// </summary>
    internal class ThumbnailImage : IImageSource
    {
        private Thumbnail thumbnail;

        public ThumbnailImage(Thumbnail thumbnail)
        {
            this.thumbnail = thumbnail;
        }

        public PageRotation Rotation
        {
            get { return PageRotation.None; }
        }

        public bool BlackoutRedactions
        {
            get { return false; }
        }

        public bool NeedTruecolor
        {
            get { return false; }
        }

        public bool IncludeAnnotations
        {
            get { return false; }
        }

        public long ImageDataSize
        {
            // The size is the length of the in-memory byte array, which GetStream wraps.
            get { return thumbnail.Data.Length; }
        }

        public object Source
        {
            get { return thumbnail; }
        }

        public ICollection<AnnotationBase> GetAnnotations()
        {
            return new List<AnnotationBase>();
        }

        public Stream GetStream()
        {
            // The stream wraps the thumbnail's own array and is not writable.
            return new MemoryStream(thumbnail.Data, false);
        }

        public LfRectangle CropRectangle
        {
            get { return new LfRectangle(); }
        }

        public int WatermarkItensity
        {
            get { return 0; }
        }

        public IList<WatermarkSpecification> Watermarks
        {
            get { return null; }
        }
    }
}
