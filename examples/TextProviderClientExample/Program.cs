// Example of 002 ObnevioTextProviderClientNet35: lists the formats the text provider extracts,
// checks the kind of the given file, and extracts its text and its pages.
// Usage: TextProviderClientExample <file> [<path of TextProvider.exe>]
// Without a provider path it uses the TextProvider.exe beside this program (stubs/TextProvider).
using System;
using System.IO;
using System.Text;
using Obnevio.TextProviderClient.Net35;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: TextProviderClientExample <file> [<TextProvider.exe>]");
            return 1;
        }
        string srcFile = Path.GetFullPath(args[0]);
        string providerPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TextProvider.exe");

        // The client makes temporary files under %tmp% or %TEMP%.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("tmp")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
        {
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
        }

        using (TextProviderClient client = new TextProviderClient(false, providerPath, providerPath))
        {
            client.Init();
            if (!client.IsInited)
            {
                Console.Error.WriteLine("The text provider did not start: " + providerPath);
                return 1;
            }

            Console.WriteLine("Formats:");
            foreach (EDocInfo info in client.ExtractList())
            {
                Console.WriteLine("  {0,-6} {1,-12} {2}", info.extensionName, info.mimeType, info.GetDescription(false));
            }

            string extension = Path.GetExtension(srcFile);
            bool canExtract = client.CanExtractText(extension);
            Console.WriteLine("Can extract {0}: {1}", extension, canExtract);
            if (!canExtract)
            {
                return 2;
            }

            // The destination file must exist before the provider writes into it.
            string destFile = Path.GetTempFileName();
            try
            {
                client.ExtractTextFromFile(srcFile, destFile);
                Console.WriteLine("Text:");
                Console.WriteLine(File.ReadAllText(destFile, Encoding.Unicode));

                client.ExtractPagesFromFile(srcFile, destFile);
                string[] pages = File.ReadAllText(destFile, Encoding.Unicode).TrimEnd('\f').Split('\f');
                for (int page = 0; page < pages.Length; page++)
                {
                    Console.WriteLine("Page {0}:", page + 1);
                    Console.WriteLine(pages[page]);
                }
            }
            finally
            {
                File.Delete(destFile);
            }
        }
        return 0;
    }
}
