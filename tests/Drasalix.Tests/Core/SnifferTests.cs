/*
 * Checks that the sniffer sorts sample files from the Data folder beside the test binaries into
 * Publisher format families, and that a plain text file is reported as not Publisher.
 */
using Drasalix.Core.Sniffing;
using Xunit;

namespace Drasalix.Tests.Core;

public class SnifferTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Theory]
    [InlineData("10.0-tables.pub", PubFormatFamily.Publisher2002Plus)]
    [InlineData("14.0-REG-TXT1-pub2010.pub", PubFormatFamily.Publisher2002Plus)]
    [InlineData("9.0-text-format.pub", PubFormatFamily.Publisher97To2000)]
    [InlineData("1.0-EMPTY1.PUB", PubFormatFamily.Publisher1And2)]
    public void RealFilesAreRecognised(string file, PubFormatFamily family)
    {
        var r = Sniffer.Sniff(Data(file));
        Assert.Equal(family, r.Family);
        // A file judged convertible must carry no problem text.
        if (r.IsSupportedForConversion) Assert.Null(r.Problem);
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
