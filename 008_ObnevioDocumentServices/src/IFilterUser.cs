using System.Runtime.InteropServices;

namespace Obnevio.DocumentServices
{
    // Interop declarations of the text provider's COM objects (CLSID_TextProvider_Win32/_x64 in
    // TextExtractor), which extract text through the Windows IFilter components; only the members
    // TextExtractor calls. The provider is a Windows COM server and is not available here, and so
    // is its type library: the IIDs are stand-in values, and members are bound by name.

    [ComImport, Guid("37462d91-ea7c-44b2-869c-f4f71aaeade8"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IFilterUser32
    {
        /// <summary>
        /// Lists the extractable file types: whitespace-separated extension and MIME type pairs.
        /// </summary>
        void CanExtractList([MarshalAs(UnmanagedType.BStr)] out string list);

        /// <summary>
        /// Tells whether a filter is registered for the extension (with its leading dot).
        /// </summary>
        bool CanExtractText([MarshalAs(UnmanagedType.BStr)] string extension);

        /// <summary>
        /// Writes the text of srcFile to destFile as UTF-16, a form feed after each page.
        /// </summary>
        bool ExtractPagesFromFile([MarshalAs(UnmanagedType.BStr)] string srcFile, [MarshalAs(UnmanagedType.BStr)] string destFile);
    }

    [ComImport, Guid("7d1ce3f4-0b7a-4f7e-9d55-2a61c0b7e1a9"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IFilterUser64
    {
        void CanExtractList([MarshalAs(UnmanagedType.BStr)] out string list);
        bool CanExtractText([MarshalAs(UnmanagedType.BStr)] string extension);
        bool ExtractPagesFromFile([MarshalAs(UnmanagedType.BStr)] string srcFile, [MarshalAs(UnmanagedType.BStr)] string destFile);
    }
}
