namespace msclr
{
    /// <summary>
    /// The native WIC and COM interfaces are only passed around here as raw pointers and are never
    /// called through, so each stands as an empty struct.
    /// </summary>
    internal struct IWICBitmapSource { }
    internal struct IWICBitmap { }
    internal struct IWICBitmapLock { }
    internal struct IStream { }
} // namespace msclr
