/*
 * Builds the licence dialog in code and reports its outcome through IsActivated and Result, which
 * a caller reads after the window closes. The constructor lays out the controls and wires the
 * click handlers. Text pasted into the key box goes through ActivateAsync. Code-shaped text is
 * sent to the licence service through LicenseSync, and anything else is verified locally by
 * TryActivate and saved to the store. When the service answers in_use, the hidden takeover panel
 * appears so the user can request an emailed code and confirm it. With a non-null access state,
 * the lower left row can also offer Try again and Uninstall.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Drasalix.Core.Licensing;

namespace Drasalix.App;

/// <summary>
/// The licence screen: machine code to show, key to paste, Activate and Quit.
/// </summary>
public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Read back after a server-side activation or takeover, and written by TryActivate when a
    /// pasted key verifies.
    /// </summary>
    private readonly LicenseStore _store;
    /// <summary>
    /// Machine code that ActivateAsync and TryActivate pass to every LicenseKey.Verify call; the
    /// constructor's own handlers use the same value through its parameter.
    /// </summary>
    private readonly string _machine;
    /// <summary>
    /// Its text is sent unchanged both as a licence key and as an entry code, and the takeover
    /// calls reuse it.
    /// </summary>
    private readonly TextBox _key;
    /// <summary>
    /// Status line shared by Activate and Try again; handlers set it gray while waiting and red for
    /// errors.
    /// </summary>
    private readonly TextBlock _message;

    // On-the-spot transfer: shown only after the server says the licence is
    // active elsewhere. Hidden until there is something to do.
    private readonly StackPanel _takeover = new StackPanel { Spacing = 6, IsVisible = false };
    /// <summary>
    /// Stays hidden until a send request comes back Ok with status sent.
    /// </summary>
    private readonly TextBox _otp = new TextBox
    {
        PlaceholderText = "6-digit code from the email",
        MaxLength = 12,
        Width = 220,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    private readonly Button _sendCode = new Button { Classes = { "std" }, Content = "Email me a confirmation code", HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Hidden on creation and shown together with the code box only after a code has been sent.
    /// </summary>
    private readonly Button _confirm = new Button { Classes = { "std", "accent" }, Content = "Move the licence here", HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
    private readonly TextBlock _takeoverMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };

    /// <summary>
    /// Becomes true only on paths that also close the window. Closing with Quit or the title bar
    /// leaves it false.
    /// </summary>
    public bool IsActivated { get; private set; }
    /// <summary>
    /// Holds the last verification result. TryActivate sets it even when the key is invalid, so it
    /// can be non-null while IsActivated is false.
    /// </summary>
    public LicenseCheck? Result { get; private set; }

    /// <param name="access">
    /// The current access state; when it is locked, the window only takes a
    /// licence key. <c>null</c> behaves as not locked.
    /// </param>
    public LicenseWindow(LicenseStore store, string machine, LicenseCheck current, Access? access = null)
    {
        _store = store;
        _machine = machine;
        Title = "DrasaLix licence";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Drasalix/Assets/drasalix.png")));
        }
        catch (Exception)
        {
            // Window icon only; never block the screen.
        }

        // AcceptsReturn lets a key pasted across several lines keep its line breaks; the text is
        // handed on without trimming.
        _key = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 90,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 12,
            PlaceholderText = "PL-XXXXX-XXXXX-XXXXX-XXXXX",
        };
        _message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 28, 28)),
            Margin = new Thickness(0, 6, 0, 0),
        };

        var machineText = new SelectableTextBlock
        {
            Text = machine,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var copy = new Button { Classes = { "std" }, Content = "Copy", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Clipboard is null when the window has no top-level clipboard; then nothing is copied and
        // the label stays Copy. After a copy the label is not reset.
        copy.Click += async (_, _) =>
        {
            var clipboard = Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(machine);
                copy.Content = "Copied";
            }
        };

        var buy = new Button { Classes = { "std" }, Content = "Buy a licence…", HorizontalAlignment = HorizontalAlignment.Left };
        buy.Click += (_, _) => AboutInfo.OpenBuy();

        var activate = new Button { Classes = { "std", "accent" }, Content = "Activate", MinWidth = 100, IsDefault = true };
        // The button is disabled for the whole request so repeated clicks cannot start overlapping
        // activations; finally re-enables it even when ActivateAsync throws.
        activate.Click += async (_, _) =>
        {
            activate.IsEnabled = false;
            // This gray waiting text is replaced by ActivateAsync or TryActivate; only the server
            // path switches the colour to red.
            _message.Foreground = Brushes.Gray;
            _message.Text = "Contacting the licence server…";
            try
            {
                await ActivateAsync(_key.Text ?? "");
            }
            finally
            {
                activate.IsEnabled = true;
            }
        };
        var quit = new Button { Classes = { "std" }, Content = "Quit", MinWidth = 80 };
        quit.Click += (_, _) => Close();

        // A locked access state overrides the licence status text. For example, Expired gives the
        // check's own message followed by the sentence that a new key is required, and any other
        // status shows the message alone.
        var locked = access is not null && access.Kind == AccessKind.Locked;
        var sub = locked
            ? access!.Message + " DrasaLix opens only to take a licence key."
            : current.Status switch
            {
                LicenseStatus.Missing => "DrasaLix needs a licence key for this computer.",
                LicenseStatus.Expired => current.Message + " DrasaLix will not open until a new key is entered.",
                _ => current.Message,
            };

        // Children stack top to bottom: heading, status, step 1 with the buy button, machine code
        // row, moving note, step 2 with the key box, the message line, the takeover panel, and
        // finally the button row.
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Spacing = 8 };
        root.Children.Add(new TextBlock { Text = "DrasaLix licence", FontSize = 20, FontWeight = FontWeight.SemiBold });
        root.Children.Add(new TextBlock { Text = sub, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "1. Buy a licence and get your code by email", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        root.Children.Add(buy);
        root.Children.Add(new TextBlock
        {
            Text = "Your machine code (quote it if you write to support):",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
        });
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { machineText, copy } });
        root.Children.Add(new TextBlock
        {
            Text = "Questions: help@drasalix-support.example. A licence is used on one computer at a time: to move it, deactivate it on the first computer (File → About → Licence), then activate it here.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
        });
        root.Children.Add(new TextBlock { Text = "2. Paste the licence code", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        root.Children.Add(_key);
        root.Children.Add(_message);
        root.Children.Add(_takeover);
        // BottomLeft is added first and docks left by default; the right-hand buttons are the last
        // child, so they fill the remaining space and their Right alignment pushes them to the
        // edge.
        var controls = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        controls.Children.Add(BottomLeft(access));
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        rightButtons.Children.Add(activate);
        rightButtons.Children.Add(quit);
        controls.Children.Add(rightButtons);
        root.Children.Add(controls);
        Content = root;

        // The takeover panel is already part of the tree, so filling it after Content is assigned
        // still shows up once the panel becomes visible.
        _takeover.Children.Add(new TextBlock
        {
            Text = "This licence is active on another computer. If you can, deactivate it there first (File → About → Licence). If that computer is not available, you can move the licence here: DrasaLix emails a confirmation code to the address you bought with. You get 3 tries; after 3 wrong codes the licence is locked for 24 hours.",
            TextWrapping = TextWrapping.Wrap,
        });
        _takeover.Children.Add(_sendCode);
        _takeover.Children.Add(_otp);
        _takeover.Children.Add(_confirm);
        _takeover.Children.Add(_takeoverMessage);
        _otp.IsVisible = false;

        // Visibility of the code box and confirm button is recomputed on every send. Any outcome
        // other than Ok with status sent hides them again, even if an earlier send had shown them.
        _sendCode.Click += async (_, _) =>
        {
            _sendCode.IsEnabled = false;
            _takeoverMessage.Foreground = Brushes.Gray;
            _takeoverMessage.Text = "Contacting the licence server…";
            try
            {
                var outcome = await LicenseSync.TakeoverStartAsync(_key.Text ?? "");
                _takeoverMessage.Foreground = outcome.Ok ? Brushes.Gray : new SolidColorBrush(Color.FromRgb(180, 28, 28));
                _takeoverMessage.Text = outcome.Message;
                _otp.IsVisible = _confirm.IsVisible = outcome.Ok && outcome.Status == "sent";
                if (outcome.Ok && outcome.Status == "sent")
                {
                    _otp.Focus();
                }
            }
            finally
            {
                _sendCode.IsEnabled = true;
            }
        };
        // A failed confirmation leaves the window open with the error in red so another code can
        // be tried. On success the stored key is read back and verified against this machine and
        // the local time, and that check becomes Result.
        _confirm.Click += async (_, _) =>
        {
            _confirm.IsEnabled = false;
            _takeoverMessage.Foreground = Brushes.Gray;
            _takeoverMessage.Text = "Contacting the licence server…";
            try
            {
                var outcome = await LicenseSync.TakeoverConfirmAsync(_key.Text ?? "", _otp.Text ?? "");
                if (!outcome.Ok)
                {
                    _takeoverMessage.Foreground = new SolidColorBrush(Color.FromRgb(180, 28, 28));
                    _takeoverMessage.Text = outcome.Message;
                    return;
                }
                // The server has moved the seat: adopt the freshly signed key.
                Result = LicenseKey.Verify(_store.ReadKey(), machine, DateTime.Now);
                IsActivated = true;
                Close();
            }
            finally
            {
                _confirm.IsEnabled = true;
            }
        };
        // Puts the cursor in the key box once the window is shown.
        Opened += (_, _) => _key.Focus();
    }

    /// <summary>
    /// The window's lower left corner: Try again when the internet is needed,
    /// Help always, and Uninstall DrasaLix when access is locked.
    /// </summary>
    private StackPanel BottomLeft(Access? access)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Try again depends only on NeedsInternet, so it can appear even when access is not
        // locked.
        if (access is not null && access.NeedsInternet)
        {
            // Try again asks the licence server again and closes the window once
            // access is no longer locked.
            var again = new Button
            {
                Classes = { "std", "accent" },
                Content = "Try again",
                MinWidth = 90,
            };
            again.Click += async (_, _) =>
            {
                again.IsEnabled = false;
                _message.Foreground = Brushes.Gray;
                _message.Text = "Contacting the licence server…";
                try
                {
                    // After refreshing with the server, the access gate is evaluated again. Any
                    // kind other than Locked counts as success; Result is left as it was.
                    await LicenseSync.EnsureAnchorAsync();
                    if (AccessGate.Current().Kind != AccessKind.Locked)
                    {
                        IsActivated = true;
                        Close();
                        return;
                    }
                    _message.Foreground = new SolidColorBrush(Color.FromRgb(180, 28, 28));
                    _message.Text = "DrasaLix still could not reach the licence server. Check your internet connection and try again.";
                    // The user sees a generic hint, while the server's last error goes to the log
                    // for diagnosis.
                    AppLog.Write("Licence server not reachable: " + LicenseServer.LastError);
                }
                finally
                {
                    again.IsEnabled = true;
                }
            };
            row.Children.Add(again);
        }
        row.Children.Add(LockedExtras.HelpButton(this));
        // Uninstall is offered only when locked; Help is added for every state.
        if (access is not null && access.Kind == AccessKind.Locked)
        {
            row.Children.Add(LockedExtras.UninstallButton(this));
        }
        return row;
    }

    /// <summary>
    /// Returns whether activation succeeded. Text that is not code-shaped completes synchronously
    /// through TryActivate.
    /// </summary>
    public async Task<bool> ActivateAsync(string typed)
    {
        // Anything that is not shaped like a code is treated as a licence key,
        // so a pasted key keeps working and gets the exact reason back. A
        // code-shaped paste goes to the licence service first.
        if (!LicenseSync.LooksLikeCode(typed))
        {
            return TryActivate(typed);
        }
        // Red is set before the await so every server-side failure message appears as an error,
        // overriding the gray waiting colour set by the click handler.
        _message.Foreground = new SolidColorBrush(Color.FromRgb(180, 28, 28));
        var outcome = await LicenseSync.ActivateAsync(typed);
        // The outcome's message is still shown for an unreachable server; the log only adds the
        // underlying error.
        if (outcome.Status == "unreachable")
        {
            AppLog.Write("Licence server not reachable: " + LicenseServer.LastError);
        }
        // Recomputed on every code-shaped attempt: the panel is shown only for in_use. In that
        // case the message line is cleared and the panel's own text explains the choice.
        _takeover.IsVisible = outcome.Status == "in_use";
        if (!outcome.Ok)
        {
            _message.Text = outcome.Status == "in_use" ? "" : outcome.Message;
            return false;
        }
        // The entry code is spent; the signed key now holds the seat. Adopt it.
        Result = LicenseKey.Verify(_store.ReadKey(), _machine, DateTime.Now);
        IsActivated = true;
        Close();
        return true;
    }

    public bool TryActivate(string key)
    {
        // Verifies against this machine's code at the current local time. An invalid key only sets
        // the message and leaves the store untouched.
        var result = LicenseKey.Verify(key, _machine, DateTime.Now);
        Result = result;
        if (!result.Valid)
        {
            _message.Text = result.Message;
            return false;
        }
        // The key is saved first and the store is touched with this machine and time after it,
        // before the window closes.
        _store.SaveKey(key);
        _store.Touch(_machine, DateTime.Now);
        IsActivated = true;
        Close();
        return true;
    }

}
