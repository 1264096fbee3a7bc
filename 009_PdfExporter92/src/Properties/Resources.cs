using System.IO;

namespace PdfExporter92.Properties
{
    /// <summary>
    /// Resources embedded in the assembly. srgb is the sRGB ICC profile that a PDF/A export
    /// writes as its output intent; the project embeds the one Debian's icc-profiles-free ships.
    /// </summary>
    internal class Resources
    {
        internal static byte[] srgb
        {
            get
            {
                using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("PdfExporter92.Properties.srgb.icc"))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
