// Stand-in for the text provider program (TextProvider.exe / TextProvider64.exe) that
// 002_ObnevioTextProviderClientNet35 starts. It answers the client's command-line mode only:
//   -cmd                                          test run, exits 0
//   -cmd -CanExtractListWithDesc <dst>            writes the '\n'-terminated triples
//                                                 extension, description, MIME type (UTF-16)
//   -cmd -ExtractTextFromFile <src> <dst>         writes the text of src (UTF-16)
//   -cmd -ExtractPagesFromFile <src> <dst>        the same, a form feed after every page
// It extracts plain text files; any other kind exits with a non-zero code.
using System;
using System.IO;
using System.Text;

namespace Obnevio.Stubs.TextProvider
{
    internal static class Program
    {
        private const int Success = 0;
        private const int BadCommandLine = 1;
        private const int FileTypeNotSupported = 2;
        private const int ExtractFailed = 3;

        private const string PageBreak = "\f";

        /// <summary>
        /// The kinds this provider extracts, as extension, description and MIME type. All are read
        /// as plain text.
        /// </summary>
        private static readonly string[][] Kinds =
        {
            new[] { "txt", "Text Document", "text/plain" },
            new[] { "log", "Log File", "text/plain" },
            new[] { "csv", "Comma Separated Values", "text/csv" },
        };

        private static int Main(string[] args)
        {
            if (args.Length == 0 || !"-cmd".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: TextProvider -cmd [-CanExtractListWithDesc <dst> | -ExtractTextFromFile <src> <dst> | -ExtractPagesFromFile <src> <dst>]");
                return BadCommandLine;
            }
            if (args.Length == 1)
            {
                return Success;
            }

            string command = args[1];
            if ("-CanExtractListWithDesc".Equals(command, StringComparison.OrdinalIgnoreCase) && args.Length == 3)
            {
                return WriteList(args[2]);
            }
            if ("-ExtractTextFromFile".Equals(command, StringComparison.OrdinalIgnoreCase) && args.Length == 4)
            {
                return Extract(args[2], args[3], false);
            }
            if ("-ExtractPagesFromFile".Equals(command, StringComparison.OrdinalIgnoreCase) && args.Length == 4)
            {
                return Extract(args[2], args[3], true);
            }

            Console.Error.WriteLine("unknown command: " + string.Join(" ", args));
            return BadCommandLine;
        }

        private static int WriteList(string destFile)
        {
            StringBuilder list = new StringBuilder();
            foreach (string[] kind in Kinds)
            {
                list.Append(kind[0]).Append('\n').Append(kind[1]).Append('\n').Append(kind[2]).Append('\n');
            }
            return Write(destFile, list.ToString());
        }

        private static bool IsKnownKind(string srcFile)
        {
            string ext = Path.GetExtension(srcFile).TrimStart('.');
            foreach (string[] kind in Kinds)
            {
                if (kind[0].Equals(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the source as UTF-8, or as the encoding its byte order mark names, and writes its
        /// text as UTF-16. A form feed in the source starts a new page.
        /// </summary>
        private static int Extract(string srcFile, string destFile, bool isPage)
        {
            if (!IsKnownKind(srcFile))
            {
                Console.Error.WriteLine("file type not supported: " + srcFile);
                return FileTypeNotSupported;
            }

            string text;
            try
            {
                using (StreamReader reader = new StreamReader(srcFile, Encoding.UTF8, true))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return ExtractFailed;
            }

            if (isPage)
            {
                StringBuilder pages = new StringBuilder();
                foreach (string page in text.Split(PageBreak[0]))
                {
                    pages.Append(page).Append(PageBreak);
                }
                text = pages.ToString();
            }
            return Write(destFile, text);
        }

        private static int Write(string destFile, string text)
        {
            try
            {
                File.WriteAllText(destFile, text, Encoding.Unicode);
                return Success;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return ExtractFailed;
            }
        }
    }
}
