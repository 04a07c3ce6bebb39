using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Drasalix.Core.Licensing;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Drasalix.App;

/// <summary>
/// Application entry for Avalonia. The theme is applied in Initialize, and startup runs in
/// OnFrameworkInitializationCompleted: terms, then licence, then the document window, or else the
/// self-test.
/// </summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        // The application's display name, shown in the macOS application menu.
        Name = "DrasaLix";
        ApplyTheme(this);
    }

    /// <summary>Fluent desktop theme plus app styling: the theme variant is `Light`.
    /// The theme is composed of global styles; the ColorPicker's control theme is an xaml file
    /// that is not part of Fluent, so it has to be added as a style include.</summary>
    public static void ApplyTheme(Avalonia.Application app)
    {
        // The accent colour is set only for the Light palette. This matches the Light variant
        // requested at the end of this method.
        app.Styles.Add(new FluentTheme { Palettes = { [ThemeVariant.Light] = new ColorPaletteResources { Accent = Look.AccentColor } } });
        app.Styles.Add(Look.StandardStyles());
        app.Styles.Add(Look.ToolTipStyles());
        // The whole app uses one text size. Fluent's control default is 14px; controls read
        // `ControlContentThemeFontSize` or `ContentControlThemeFontSize`. Override both resources
        // instead of repeating the size on every control.
        foreach (string key in new[] { "ControlContentThemeFontSize", "ContentControlThemeFontSize" })
            app.Resources[key] = 12.5;
        // The base URI is the app's own assembly. The Source is an absolute avares URI into the
        // ColorPicker assembly, so it does not depend on that base.
        app.Styles.Add(new StyleInclude(new Uri("avares://Drasalix.App/")) { Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml") });
        app.RequestedThemeVariant = ThemeVariant.Light;
    }

    /// <summary>Whether the app may run before a choice on the terms has been recorded.
    /// Never in this build, so the app can never skip the agreement.</summary>
    private static bool DebugSkipsAgreement()
    {
        return false;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var desk = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desk is not null)
        {
            // Args can be null, so an empty array stands in and the indexing below stays valid.
            var cliArgs = desk.Args ?? System.Array.Empty<string>();
            // `--self-test [dir]` runs the scripted self-test and exits with its result code.
            int testAt = System.Array.IndexOf(cliArgs, "--self-test");
            if (testAt >= 0)
            {
                // Licence enforcement is switched off. The optional next argument is the output
                // directory; without it the output goes to a temp folder.
                Licensing.EnforceOverride = false;
                // Whatever argument follows `--self-test` is taken as the directory. For example,
                // `--self-test out` writes to "out", and a bare `--self-test` writes to
                // "<temp>/drasalix-self-test".
                string dir = testAt + 1 < cliArgs.Length ? cliArgs[testAt + 1] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drasalix-self-test");
                var w = new MainWindow(null);
                w.Opened += async (_, _) =>
                {
                    // The test starts only after a 600 ms pause following Opened.
                    await Task.Delay(600);
                    // Exit code 2 is what the process returns when the self-test throws. The other
                    // startup exits are 3 (activation closed), 4 (damaged install) and 5 (terms
                    // declined).
                    int code = 2;
                    try { code = await SelfTest.RunAsync(w, dir); } catch (System.Exception ex) { AppLog.Write("Self-test", ex); }
                    desk.Shutdown(code);
                };
                desk.MainWindow = w;
            }
            else
            {
                string? file = cliArgs.Length > 0 ? cliArgs[0] : null;

                // The local agreement comes before the licence check: nothing is sent at all
                // until the person agrees.
                if (TermsAcceptance.IsAccepted() || DebugSkipsAgreement())
                {
                    ContinueStartup(file, false);
                }
                else
                {
                    var prompt = new AcceptTermsWindow();
                    prompt.Closed += (_, _) =>
                    {
                        if (!prompt.Accepted)
                        {
                            desk.Shutdown(5);
                            return;
                        }
                        try { TermsAcceptance.Record(); }
                        catch (System.Exception ex) { AppLog.Write("Recording the acceptance of the terms", ex); }
                        // The licence check runs after the agreement: contacting the service is
                        // part of what was agreed to.
                        ContinueStartup(file, true);
                    };
                    // Without this, closing the prompt (the current main window) would end the app
                    // before ContinueStartup can show the next window.
                    desk.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    desk.MainWindow = prompt;
                }
            }
        }
        base.OnFrameworkInitializationCompleted();

        // `late` is true when startup continues from the prompt's Closed handler. By then the
        // lifetime has already shown its main window, so any window set here must be shown
        // explicitly. When false, the lifetime shows MainWindow itself.
        void ContinueStartup(string? file, bool late)
        {
            // A licence that has to be activated is obtained *before* the document window opens,
            // on its own window.

            // The licence check happens before the main window opens.
            if (Licensing.Enforced)
            {
                // This blocks the calling thread for at most 12 seconds. A timeout just continues
                // with whatever licence state exists by then. A failure inside the task surfaces
                // here through Wait and is logged.
                try { Task.Run(LicenseSync.StartupAsync).Wait(System.TimeSpan.FromSeconds(12)); }
                catch (System.Exception ex) { AppLog.Write("Licence start-up", ex); }
            }

            void Continue(bool late)
            {
                if (Licensing.Enforced)
                {
                    Access? broken = Licensing.Current();
                    // A damaged installation is checked before activation, so such an install
                    // never reaches the activation window.
                    if (broken?.Kind == AccessKind.Started && broken.Damaged)
                    {
                        var warn = new DamagedInstallWindow(broken.Message);
                        warn.Closed += (_, _) => desk.Shutdown(4);
                        desk.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        desk.MainWindow = warn;
                        if (late) warn.Show();
                        return;
                    }
                }
                if (Licensing.Enforced)
                {
                    Access? state = Licensing.Current();
                    if (state?.Kind == AccessKind.Started)
                    {
                        var lw = new LicenseWindow(Licensing.Store, Licensing.Machine, state.Licence, state);
                        // The top-right × on the *activation* dialog closes the application.
                        lw.Closed += (_, _) =>
                        {
                            // Closing the activation window without activating exits with code 3.
                            if (!lw.IsActivated) { desk.Shutdown(3); return; }
                            var r = new MainWindow(file);
                            desk.MainWindow = r;
                            desk.ShutdownMode = ShutdownMode.OnMainWindowClose;
                            r.Show();
                        };
                        desk.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        desk.MainWindow = lw;
                        if (late) lw.Show();
                        return;
                    }
                }
                var w = new MainWindow(file);
                desk.MainWindow = w;
                // The prompt switched to explicit shutdown, so closing the document window only
                // ends the app once the mode is set back here.
                if (late) { desk.ShutdownMode = ShutdownMode.OnMainWindowClose; w.Show(); }
            }
            Continue(late);
        }
    }
}

/// <summary>Where the app writes things down.</summary>
public static class AppData
{
    /// <summary>The app's data folder. `DRASALIX_DATA` points it somewhere else, so a scripted
    /// run can't change the copy in daily use.</summary>
    public static string Root
    {
        get
        {
            var over = System.Environment.GetEnvironmentVariable("DRASALIX_DATA");
            // An empty variable counts as unset.
            return !string.IsNullOrEmpty(over) ? over
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Drasalix");
        }
    }
}

/// <summary>
/// The app's own log on disk. Each entry records the time, the app version and the system
/// alongside what happened.
/// </summary>
public static class AppLog
{
    public static string Folder => System.IO.Path.Combine(AppData.Root, "Logs");
    public static string File => System.IO.Path.Combine(Folder, "drasalix.log");

    /// <summary>Raised on the UI thread for each error the dispatcher caught and kept running after.</summary>
    public static event Action<System.Exception>? ErrorShown;

    /// <summary>Best effort, and quiet: a failure here must never become a second error.</summary>
    public static void Write(string where, System.Exception? ex = null)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var info = new FileInfo(File);
            // The size is checked before appending, so the file can pass 2,000,000 bytes by one
            // entry. It is then moved to ".old", replacing any earlier one, which keeps at most
            // two files.
            if (info.Exists && info.Length > 2_000_000) info.MoveTo(File + ".old", true);
            System.IO.File.AppendAllText(File, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {MainWindow.AppVersion} {System.Environment.OSVersion} | {where}{(ex is null ? "" : "\n" + ex)}\n\n");
        }
        catch (System.Exception) { /* logging the error must not become one of its own */ }
    }

    /// <summary>Installed once the UI is up. Unhandled exceptions that reach Avalonia's
    /// dispatcher are handled and the app keeps running, so the domain's handler never fires
    /// for them — without this they left no trace.</summary>
    public static void Install()
    {
        // ExceptionObject may not be an Exception. In that case only the heading is written.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("Unhandled (app closing)", e.ExceptionObject as System.Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Write("Unobserved task", e.Exception); e.SetObserved(); };
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write("UI error (kept running)", e.Exception);
            // Marking it handled is what keeps the app running after the error.
            e.Handled = true;
            // Deferred, so the listeners run outside the failed dispatcher operation.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ErrorShown?.Invoke(e.Exception));
        };
    }
}
