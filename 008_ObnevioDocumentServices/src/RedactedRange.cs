using Obnevio.RepositoryAccess;
using Obnevio.DocumentServices.ZipLib;
using Obnevio.DocumentServices.ZipLib.Tar;

using TarBuffer = Obnevio.DocumentServices.ZipLib.Tar.TarBuffer;
using TarArchive = Obnevio.DocumentServices.ZipLib.Tar.TarArchive;
using Obnevio.RepositoryAccess.Common;
using Obnevio.Api;
using Obnevio.DocumentServices.Redaction;
using Obnevio.DocumentServices.PostScript;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Obnevio.DocumentServices.OCRForPDF;
using Obnevio.DocumentServices.Conversion;
using System.Resources;

namespace Obnevio.DocumentServices
{
	/// <summary>
	/// A start and end pair for a redacted span. Being a struct, it is copied on assignment, so
	/// changing a copy leaves the stored value unchanged.
	/// </summary>
	internal struct RedactedRange
	{
		public int Start;
		public int End;
	};
}
