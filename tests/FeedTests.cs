using BelriZo;
using Xunit;

public class FeedTests
{
    const string Yml = "version: 1.2.3\r\nfiles:\r\n  - url: TalteTo-Setup-1.2.3.exe\r\n    sha512: 'c3R1Yg=='\r\n    size: 900\r\n"
        + "  - url: other.exe\r\n    sha512: b3RoZXI=\r\n    size: 5\r\npath: ignored.exe\r\nsha512: aWdub3JlZA==\r\n"
        + "packages:\r\n  arm64:\r\n    file: arm.7z\r\n    sha512: YXJt\r\n    size: 7\r\n"
        + "  x64:\r\n    path: \"talteto-1.2.3-x64.7z\"\r\n    sha512: cGtn\r\n    size: 4096\r\n";

    [Fact]
    public void ParsesTheFirstFileAndTheX64Package()
    {
        var f = Feed.Parse(Yml);
        f.Validate();
        Assert.Equal("1.2.3", f.Version);
        Assert.Equal(("TalteTo-Setup-1.2.3.exe", "c3R1Yg==", 900L), (f.StubName, f.StubSha512, f.StubSize));
        Assert.Equal(("talteto-1.2.3-x64.7z", "cGtn", 4096L), (f.PackageName, f.PackageSha512, f.PackageSize));
    }

    [Theory]
    [InlineData("version: 1.2.3", "version: 1.2")]
    [InlineData("TalteTo-Setup-1.2.3.exe", "../evil.exe")]
    [InlineData("talteto-1.2.3-x64.7z", "talteto.zip")]
    [InlineData("size: 4096", "size: 0")]
    public void RejectsABadFeed(string from, string to)
    {
        var e = Assert.Throws<SetupException>(() => Feed.Parse(Yml.Replace(from, to)).Validate());
        Assert.Equal("The download information looks wrong.", e.Message);
    }
}
