/*
 * Declares what an image source supplies for rendering a page: rotation, redaction, colour and
 * annotation choices, crop rectangle, watermarks, data size and a stream of the image.
 */
using System;
using System.Collections.Generic;

using Obnevio.RepositoryAccess;
using System.IO;
using System.Xml;

namespace Obnevio.DocumentServices {
    internal interface IImageSource {
        PageRotation Rotation { get; }
        bool BlackoutRedactions { get; }
        bool NeedTruecolor { get; }
        bool IncludeAnnotations { get; }
        long ImageDataSize{get;}
        object Source { get; }
        ICollection<AnnotationBase> GetAnnotations();
        Stream GetStream();
        Obnevio.RepositoryAccess.Common.LfRectangle CropRectangle { get; }
        int WatermarkItensity { get; }
        IList<WatermarkSpecification> Watermarks { get; }
    }
}
