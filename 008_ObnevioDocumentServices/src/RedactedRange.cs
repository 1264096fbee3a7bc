/*
 * Pairs a Start and End integer marking a redacted span; as a struct it copies by value on
 * assignment.
 */
using Obnevio.RepositoryAccess;
using Obnevio.DocumentServices.ZipLib;
using Obnevio.DocumentServices.ZipLib.Tar;

using Obnevio.RepositoryAccess.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Resources;

namespace Obnevio.DocumentServices
{
	internal struct RedactedRange
	{
		public int Start;
		public int End;
	};
}
