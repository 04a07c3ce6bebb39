using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Drasalix.App;
using Drasalix.Core.Licensing;

namespace Drasalix.Tests.App;

/// <summary>The headless Avalonia session, drawing with Skia, that the window tests run in, with the licence gate
/// off through AccessGate.EnforceOverride, the switch the program's own self-test uses. Its data folder is a fresh
/// temp folder, so no test touches the settings in daily use.</summary>
public static class Headless
{
    static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        var data = Directory.CreateTempSubdirectory("drasalix-tests-").FullName;
        Environment.SetEnvironmentVariable("DRASALIX_DATA", data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(data, true); } catch (IOException) { } };
        return HeadlessUnitTestSession.StartNew(typeof(Headless), AvaloniaTestIsolationLevel.PerAssembly);
    });

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::Drasalix.App.App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Runs a test on the session's UI thread.</summary>
    public static void Run(Func<Task> test) =>
        Session.Value.Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>The main window on a blank publication, shown.</summary>
    public static MainWindow Open()
    {
        AccessGate.EnforceOverride = false;
        var w = new MainWindow(null);
        w.Show();
        Settle();
        return w;
    }

    /// <summary>Runs the queued work, lays out and draws a frame.</summary>
    public static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A point on the page, in points, as a point in the window.</summary>
    public static Point At(MainWindow w, float xPt, float yPt) => w.Surface.TranslatePoint(w.Surface.ToDip(xPt, yPt), w)!.Value;

    public static void Press(Window w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
        Settle();
    }

    public static void Type(Window w, string text)
    {
        w.KeyTextInput(text);
        Settle();
    }

    public static void Drag(Window w, Point from, Point to)
    {
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(to);
        w.MouseUp(to, MouseButton.Left);
        Settle();
    }

    /// <summary>The frame last drawn, saved as a PNG in the temp folder; its path.</summary>
    public static string Capture(Window w, string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "drasalix-" + name + ".png");
        w.CaptureRenderedFrame()!.Save(path, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
        return path;
    }
}
