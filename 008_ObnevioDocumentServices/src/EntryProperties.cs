using System;
using System.Collections.Generic;
using System.Security.Principal;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// The properties every folder, document and shortcut written by <see cref="VolumeMaker"/> has.
    /// </summary>
    public class CommonEntryProperties
    {
        /// <summary>Gets or sets the entry name.</summary>
        public string Name { get; set; }
        /// <summary>Gets or sets the creation time, in UTC.</summary>
        public DateTime CreationTimeUtc { get; set; } = DateTime.UtcNow;
        /// <summary>Gets or sets the last modification time, in UTC.</summary>
        public DateTime LastModifiedTimeUtc { get; set; } = DateTime.UtcNow;
        /// <summary>Gets or sets the entry comment.</summary>
        public string Comment { get; set; }
        /// <summary>Gets or sets the creator; null leaves the creator out.</summary>
        public SecurityIdentifier Creator { get; set; }
        /// <summary>Gets or sets the entry color; null leaves the color out.</summary>
        public LfColor? Color { get; set; }
    }

    /// <summary>
    /// The template, field values, tags and language an entry may have.
    /// </summary>
    public class OptionalEntryProperties
    {
        /// <summary>Gets or sets the template name.</summary>
        public string Template { get; set; }
        /// <summary>Gets or sets the document language.</summary>
        public string Language { get; set; }
        /// <summary>Gets or sets the field values.</summary>
        public FieldValueCollection Fields { get; set; }
        /// <summary>Gets or sets the tags assigned: tag id (from AddTag) to its description.</summary>
        public IDictionary<int, string> Tags { get; set; }
    }

    /// <summary>
    /// The properties of an annotation written by <see cref="VolumeMaker.AddAnnotation(AnnotationBase, OptionalAnnotationProperties)"/>.
    /// </summary>
    public class OptionalAnnotationProperties
    {
        /// <summary>Gets or sets the creation time, in UTC.</summary>
        public DateTime CreationTimeUtc { get; set; }
        /// <summary>Gets or sets the last modification time, in UTC.</summary>
        public DateTime LastModifiedTimeUtc { get; set; }
        /// <summary>Gets or sets the creator.</summary>
        public SecurityIdentifier Creator { get; set; }
    }

    /// <summary>
    /// The content type and extension of an electronic document.
    /// </summary>
    public class ElecDocumentAttributes
    {
        /// <summary>Gets or sets the MIME type.</summary>
        public string MimeType { get; set; }
        /// <summary>Gets or sets the file extension.</summary>
        public string Extension { get; set; }
    }

    /// <summary>
    /// The image and part attributes of a page.
    /// </summary>
    public class PageAttributes
    {
        /// <summary>Gets or sets the page rotation.</summary>
        public PageRotation Rotation { get; set; }
        /// <summary>Gets or sets the image width in pixels.</summary>
        public int ImageWidth { get; set; }
        /// <summary>Gets or sets the image height in pixels.</summary>
        public int ImageHeight { get; set; }
        /// <summary>Gets or sets the horizontal resolution in dpi.</summary>
        public int ImageXResolution { get; set; }
        /// <summary>Gets or sets the vertical resolution in dpi.</summary>
        public int ImageYResolution { get; set; }
        /// <summary>Gets or sets the bits per pixel.</summary>
        public int ImageDepth { get; set; }
        /// <summary>Gets or sets whether the page has an image.</summary>
        public bool HasImage { get; set; }
        /// <summary>Gets or sets whether the page has word locations.</summary>
        public bool HasWordLocations { get; set; }
        /// <summary>Gets or sets whether the page has text.</summary>
        public bool HasText { get; set; }
        /// <summary>Gets or sets whether the page has a thumbnail.</summary>
        public bool HasThumbnail { get; set; }
    }
}
