using System;

namespace Obnevio.Imaging
{
    /// <summary>
    /// Explicit values let these members be stored or converted as integers; ExtractChannel is 0,
    /// so an uninitialised field or default(AlphaMaskMode) means channel extraction.
    /// </summary>
    public enum AlphaMaskMode
    {
        LinearDistance = 1, 
        ExtractChannel = 0
    }
    
    /// <summary>
    /// Unknown is 0, so default(LfiBitmapCodec) reports an unrecognised codec.
    /// </summary>
    public enum LfiBitmapCodec
    {
        Pcx = 0xe, 
        JpegXR = 0xd, 
        Jpeg2000 = 0xc, 
        Ico = 0xb, 
        Gif = 0xa, 
        Png = 9, 
        Bmp = 8, 
        Jpeg = 7, 
        PackBits = 6, 
        TiffRaw = 5, 
        TiffFlate = 4, 
        TiffLzw = 3, 
        FaxGroup4 = 2, 
        FaxGroup3 = 1, 
        Unknown = 0,
        // The names ObnevioDocumentServices gives the same codecs: Tiff4 and Tiff5 are the bitonal
        // and the JPEG pages the server takes in TIFF.
        Tiff = FaxGroup4,
        Tiff4 = FaxGroup4,
        Tiff5 = Jpeg,
        CciTtFax4 = FaxGroup4,
        CcittT32d = FaxGroup3,
        LzwTt = TiffLzw,
        Flate = TiffFlate
    }
    
    public enum LfiContainerFormat
    {
        Pcx = 9, 
        JpegXR = 8, 
        Jpx = 7, 
        Ico = 6, 
        Gif = 5, 
        Png = 4, 
        Bmp = 3, 
        Jpeg = 2, 
        Tiff = 1, 
        Unknown = 0,
        // The names ObnevioDocumentServices gives the same containers; no decoder here reads PDF.
        FileFormat = Tiff,
        Jpeg2000 = Jpx,
        Wdp = JpegXR,
        Pdf = 10
    }
    
    /// <summary>
    /// Flags: FlipHorizontal | FlipVertical gives 3, meaning both flips at once.
    /// </summary>
    [Flags]
    public enum LfiFlipOptions
    {
        FlipVertical = 2, 
        FlipHorizontal = 1, 
        None = 0
    }
    
    [Flags]
    public enum LfiResizeOptions
    {
        AllowInterpolation = 1, 
        None = 0
    }
    
    /// <summary>
    /// Values combine, e.g. AllowResize | AllowInterpolation is 3.
    /// </summary>
    [Flags]
    public enum LfiRotationOptions
    {
        AllowInterpolation = 2, 
        AllowResize = 1, 
        None = 0,
        // The names ObnevioDocumentServices gives the same options.
        ExpandCanvas = AllowResize,
        Resize = AllowResize,
        DoNotExpandCanvas = None
    }
}
