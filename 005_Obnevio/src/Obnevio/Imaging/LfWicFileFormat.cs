namespace Obnevio.Imaging
{
    /// <summary>
    /// The file formats the encoders write. The TIFF members lie in the range 10 to 17 that the
    /// decoder reads as TIFF.
    /// </summary>
    internal enum LfWicFileFormat
    {
        WicLfwicBmpFile = 1,
        WicLfwicGifFile = 3,
        WicLfwicPcxFile = 5,
        WicLfwicTiffRawCompression = 10,
        WicLfwicTiffFax4Compression = 11,
        WicLfwicTiffLzwCompression = 12,
        WicLfwicTiffJpegCompression = 13,
        WicLfwicTiffFlateCompression = 14,
        WicLfwicPngFile = 20,
        WicLfwicJpegFile = 30,
        WicLfwicJpegXrFile = 32
    }
}
