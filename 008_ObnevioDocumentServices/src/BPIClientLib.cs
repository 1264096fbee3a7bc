using System.Runtime.InteropServices;

// Interop declarations of the third-party OCR engine's COM type library (BPIClientLib), with only
// the members OcrEngine calls. The engine is a Windows COM server and is not available here.
// The interfaces are dispatch interfaces, so members are bound by name. IBPProcessEx's IID is the
// one OcrEngine asks the class factory for; the engine's type library, which holds the other
// IIDs, is not available here, so the others are stand-in values.
namespace BPIClientLib
{
    [ComImport, Guid("5F93EACA-A983-45C9-A7C5-B7533F04B554"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPProcessEx
    {
        /// <summary>
        /// Engine settings by name (AUTOORIENTATION, DECOLUMNIZE, LANGUAGE, OPTIMIZATION,
        /// ORIENTATION, LanguagesSupported).
        /// </summary>
        IBPProperties Properties { get; }

        /// <summary>
        /// OCRs the page's image and sets its Text and Locations.
        /// </summary>
        void Process(IBPPageEx page);
    }

    [ComImport, Guid("3c273fdb-e551-42bb-9f31-d0904c70280f"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPProperties
    {
        object this[string name] { get; set; }
    }

    [ComImport, Guid("bb8e23c0-3a7f-4c5d-a531-83b01522378f"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPPageEx
    {
        IBPImageFile Image { get; set; }
        IBPTextFile Text { get; }
        IBPLocFile Locations { get; }
    }

    [ComImport, Guid("efab176d-b246-40e3-8ad3-9e4e47592d74"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPImageFile
    {
        string Filename { get; set; }
    }

    [ComImport, Guid("fa309013-2c5a-40a2-bca9-59254d48732d"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPTextFile
    {
        string Filename { get; }
    }

    [ComImport, Guid("5e505ae3-b76c-44fb-9b09-7e2869bd43b0"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IBPLocFile
    {
        string Filename { get; }
    }
}
