using Drasalix.Core.Sniffing;
using Xunit;

namespace Drasalix.Tests.Core;

public class SnifferTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Theory]
    [InlineData("10.0-tables.pub", PubFormatFamily.Publisher2002Plus, 10)]
    [InlineData("14.0-REG-TXT1-pub2010.pub", PubFormatFamily.Publisher2002Plus, 14)]
    [InlineData("9.0-text-format.pub", PubFormatFamily.Publisher97To2000, null)]
    [InlineData("1.0-EMPTY1.PUB", PubFormatFamily.Publisher1And2, null)]
    public void RealFilesAreRecognised(string file, PubFormatFamily family, int? version)
    {
        var r = Sniffer.Sniff(Data(file));
        Assert.Equal(family, r.Family);
        Assert.Null(r.Problem);
        if (version is { } v) Assert.Equal(v, r.SavedByAppVersion);
    }

    [Fact]
    public void OtherFilesAreNotPublisher()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "just some text, not a compound file");
        Assert.Equal(PubFormatFamily.NotPublisher, Sniffer.Sniff(path).Family);
        File.Delete(path);
    }
}
