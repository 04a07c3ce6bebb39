using Drasalix.App;
using Drasalix.Tests.App;
using Xunit;

namespace Drasalix.Tests.Readers;

public class TmpOpenTry
{
    [Fact]
    public void TmpOpenSamples() => Headless.Run(async () =>
    {
        Drasalix.Core.Licensing.AccessGate.EnforceOverride = false;
        foreach (var f in new[] { "10.0-tables.pub", "11.0-table-merged.pub", "12.0-REG-TXT1-pub97-to-pub2007-with-pub2007.pub", "14.0-REG-TXT1-pub2010.pub", "14.0-REG-TST2-pub2010.pub" })
        {
            var w = new MainWindow(Path.Combine(AppContext.BaseDirectory, "Data", f));
            w.Show();
            for (int i = 0; i < 100 && w.Model.Doc.ImportedFrom == null; i++) { Headless.Settle(); await Task.Delay(50); }
            for (int p = 0; p < w.Model.Doc.Doc.Pages.Count; p++)
            {
                w.Model.GoToPage(p);
                for (int i = 0; i < 5; i++) { Headless.Settle(); await Task.Delay(50); }
                File.Copy(Headless.Capture(w, "x"), $"/tmp/try-{f}-{p + 1}.png", true);
            }
            w.Close();
        }
    });
}
