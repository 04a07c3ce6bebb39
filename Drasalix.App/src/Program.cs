/*
 * Starts the Avalonia desktop application, returning its exit code.
 */
using Avalonia;

namespace Drasalix.App;

public static class Program
{
    [System.STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
