using System;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.TextProviderClient.Net35;
using Xunit;

/// <summary>
/// Runs the client against the stand-in text provider (stubs/TextProvider), which the build
/// copies beside the tests; the client finds it through its tp32Path/tp64Path settings.
/// </summary>
public class TextProviderClientTests : IDisposable
{
    private static readonly string ProviderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TextProvider.exe");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "tpc-tests-" + Guid.NewGuid().ToString("N"));

    public TextProviderClientTests()
    {
        // The client makes its list files under %tmp% or %TEMP%, as on Windows.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("tmp")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
        {
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
        }
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private static TextProviderClient StartClient(bool is64 = false)
    {
        var client = new TextProviderClient(is64, ProviderPath, ProviderPath);
        client.Init();
        Assert.True(client.IsInited);
        return client;
    }

    private string WriteFile(string name, string text, Encoding encoding)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text, encoding);
        return path;
    }

    [Fact]
    public void ExtractListGivesEachKindWithItsMimeTypeAndDescription()
    {
        using (var client = StartClient(true))
        {
            EDocInfo txt = client.ExtractList().Single(info => info.extensionName == "txt");
            Assert.Equal(EDocInfo.EDocSupportedType.BothSupport, txt.eDocSupportedType);
            Assert.Equal("text/plain", txt.mimeType);
            Assert.Equal("Text Document", txt.GetDescription(false));
            Assert.Equal("Text Document", txt.GetDescription(true));
        }
    }

    [Fact]
    public void CanExtractTextAnswersByExtension()
    {
        using (var client = StartClient())
        {
            Assert.True(client.CanExtractText("txt"));
            Assert.True(client.CanExtractText(".CSV"));
            Assert.False(client.CanExtractText("xyz"));
            Assert.Throws<TPCNoExtensionException>(() => client.CanExtractText(". ."));
        }
    }

    [Fact]
    public void ExtractTextFromFileWritesTheTextAsUtf16()
    {
        string src = WriteFile("letter.txt", "Grüße\r\nzweite Zeile", new UTF8Encoding(false));
        string dest = WriteFile("letter.out", string.Empty, Encoding.ASCII);
        using (var client = StartClient())
        {
            client.ExtractTextFromFile(src, dest);
        }
        Assert.Equal("Grüße\r\nzweite Zeile", File.ReadAllText(dest, Encoding.Unicode));
    }

    [Fact]
    public void ExtractPagesFromFileEndsEveryPageWithAFormFeed()
    {
        string src = WriteFile("pages.txt", "page one\fpage two", Encoding.Unicode);
        string dest = WriteFile("pages.out", string.Empty, Encoding.ASCII);
        using (var client = StartClient())
        {
            client.ExtractPagesFromFile(src, dest);
        }
        Assert.Equal("page one\fpage two\f", File.ReadAllText(dest, Encoding.Unicode));
    }

    [Fact]
    public void AsyncTextAndPagesExtractionKeepTheirOwnKind()
    {
        string src = WriteFile("async.txt", "a\fb", new UTF8Encoding(false));
        string textDest = WriteFile("async-text.out", string.Empty, Encoding.ASCII);
        string pagesDest = WriteFile("async-pages.out", string.Empty, Encoding.ASCII);
        using (var client = StartClient())
        {
            client.EndExtractTextFromFile(client.BeginExtractTextFromFile(src, textDest));
            client.EndExtractPagesFromFile(client.BeginExtractPagesFromFile(src, pagesDest));
        }
        Assert.Equal("a\fb", File.ReadAllText(textDest, Encoding.Unicode));
        Assert.Equal("a\fb\f", File.ReadAllText(pagesDest, Encoding.Unicode));
    }

    [Fact]
    public void CallsBeforeInitAreRefused()
    {
        using (var client = new TextProviderClient(false, "/nonexistent/TextProvider.exe", "/nonexistent/TextProvider64.exe"))
        {
            Assert.False(client.IsInited);
            Assert.Throws<TPCNotInitialException>(() => client.CanExtractText(".txt"));
            Assert.Throws<TPCCreatFailedException>(() => client.Init());
            Assert.False(client.IsInited);
        }
    }

    [Fact]
    public void ExtractionRefusesMissingFilesUnknownKindsAndTitlesOnTheCommandLine()
    {
        string src = WriteFile("note.txt", "text", Encoding.UTF8);
        string unknown = WriteFile("picture.xyz", "not text", Encoding.UTF8);
        string dest = WriteFile("note.out", string.Empty, Encoding.ASCII);
        using (var client = StartClient())
        {
            Assert.Throws<FileNotFoundException>(() => client.ExtractTextFromFile(Path.Combine(folder, "missing.txt"), dest));
            Assert.Throws<FileNotFoundException>(() => client.ExtractTextFromFile(src, Path.Combine(folder, "missing.out")));
            Assert.Throws<TPCFileTypeNotSupportedException>(() => client.ExtractTextFromFile(unknown, dest));
            // Titles need the pipe mode, which Mono cannot give (message-mode pipes).
            Assert.Throws<TPCNotSupportedWhenCompromisedException>(() => client.ExtractTitle(src));
        }
    }
}
