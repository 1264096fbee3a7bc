using System;
using Obnevio.ClientAutomation;
using Xunit;

public class PageSetTests
{
    [Fact]
    public void PageRangeParsesOpenAndSingleRangesAndRefusesBadOnes()
    {
        Assert.Equal("5-9", new PageRange("5-9").ToString());
        Assert.Equal(PageRange.MAX_PAGE_NUMBER, new PageRange("5-").End);
        Assert.Equal(1, new PageRange("-9").Start);
        Assert.Equal(7, new PageRange("7").End);
        Assert.Throws<ArgumentException>(() => new PageRange("9-5"));
        Assert.Throws<ArgumentException>(() => new PageRange("abc"));
    }
}
