// Example of 009 PdfExporter92: does the native host's part, handing the exporter a repository
// document of its own (a name and field values, no pages: page images come from the native
// renderer, which is not here), exports it to a PDF file, optionally encrypted with a user
// password, and prints the page count and the XMP metadata written.
// Usage: PdfExporterExample <file.pdf> <name> [<field>=<value>]... [--password <user password>]
using System;
using System.Collections.Generic;
using System.Text;
using iTextSharp.text.pdf;
using LFSO92Lib;
using PdfExporter92;

internal static class Program
{
    // The host's document, through the members of the LFSO92Lib interfaces the exporter reads.
    private class Document : ILFObject, ILFDocument, ILFDocumentPages, ILFFieldData
    {
        public List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

        public ILFDocumentPages Pages { get { return this; } }
        public ILFFieldData FieldData { get { return this; } }
        public ILFFolder ParentFolder { get { return null; } }
        public string Name { get; set; }
        public DateTime CreateDate { get; set; }
        public void Create(string name, object parentFolder, object volume, bool autoRename) { throw new NotSupportedException(); }
        public void Dispose() { }

        public int Count { get { return 0; } }
        public ILFPage this[int index] { get { throw new ArgumentOutOfRangeException("index"); } }
        public void UnmarkAllPages() { }
        public void MarkPageByIndex(int index) { }

        public int FieldCount { get { return Fields.Count; } }
        public string get_FieldName(int index) { return Fields[index - 1].Key; }
        public string get_FieldByIndexAsString(int index) { return Fields[index - 1].Value; }
        public void set_Field(string name, object value) { Fields.Add(new KeyValuePair<string, string>(name, (string)value)); }
    }

    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: PdfExporterExample <file.pdf> <name> [<field>=<value>]... [--password <user password>]");
            return 1;
        }
        Document document = new Document { Name = args[1], CreateDate = DateTime.Now };
        string password = null;
        for (int i = 2; i < args.Length; i++)
        {
            int equals = args[i].IndexOf('=');
            if (args[i] == "--password" && i + 1 < args.Length)
            {
                password = args[++i];
            }
            else if (equals > 0)
            {
                document.set_Field(args[i].Substring(0, equals), args[i].Substring(equals + 1));
            }
            else
            {
                Console.Error.WriteLine("Not a field value: " + args[i]);
                return 1;
            }
        }

        // Without pages, the exporter writes one blank page when asked to.
        ExportOptions options = new ExportOptions { CreateBlankImageOnEmptyPDF = true };
        if (password != null)
        {
            options.SetEncryptionOptions(new EncryptionOptions(PdfPermissions.AllowPrinting, password, null));
        }
        new PdfExporter(options).ExportPagesToFile(document, args[0]);

        PdfReader reader = password == null ? new PdfReader(args[0]) : new PdfReader(args[0], Encoding.GetEncoding("ISO-8859-1").GetBytes(password));
        Console.WriteLine("{0}: {1} page(s){2}", args[0], reader.NumberOfPages, reader.IsEncrypted() ? ", encrypted" : "");
        // The packet's padding (blank lines) is left out.
        foreach (string line in Encoding.UTF8.GetString(reader.Metadata).Split('\n'))
        {
            if (line.Trim().Length > 0)
            {
                Console.WriteLine(line);
            }
        }
        reader.Close();
        return 0;
    }
}
