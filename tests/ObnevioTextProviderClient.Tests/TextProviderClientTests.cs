using Obnevio.TextProviderClient.Net35;
using Xunit;

public class TextProviderClientTests
{
    [Fact]
    public void CallsBeforeInitAreRefused()
    {
        using (var client = new TextProviderClient(false, "/nonexistent/TextProvider.exe", "/nonexistent/TextProvider64.exe"))
        {
            Assert.False(client.IsInited);
            Assert.Throws<TPCNotInitialException>(() => client.CanExtractText(".txt"));
        }
    }
}
