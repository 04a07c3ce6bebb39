/*
 * Builds a three-step self-service refund dialog. The user enters a licence code and fetches a
 * quote. The user then asks for an emailed confirmation code, and finally submits that code to
 * confirm. Each step is an async button handler that calls a LicenseSync method with the current
 * text of _code and reports through the single _message line. Which step the user can reach is
 * controlled only by the visibility of _figures and _confirmPanel. After the window closes, the
 * caller reads Refunded and Done to learn the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Drasalix.Core.Licensing;

namespace Drasalix.App;

/// <summary>
/// The self-service product refund: pinpoint who you are (the licence code from the
/// purchase email, then a code emailed to that address), see the exact money figures Polar
/// will return, then confirm. After the refund the licence stops working.
/// </summary>
public sealed class RefundWindow : Window
{
    /// <summary>
    /// None of the three steps copies the licence code. Each re-reads _code, so every server call
    /// uses whatever the box holds at that moment.
    /// </summary>
    private readonly TextBox _code;
    private readonly Button _check;
    private readonly TextBlock _message;
    private readonly StackPanel _figures;
    private readonly Button _ask;
    private readonly StackPanel _confirmPanel;
    private readonly TextBox _otp;
    private readonly Button _confirm;
    private readonly TextBlock _intro;
    private readonly TextBlock _codeLabel;
    private LicenseSync.RefundQuote? _quote;

    public RefundWindow()
    {
        _code = new TextBox
        {
            PlaceholderText = "PL-XXXXX-XXXXX-XXXXX-XXXXX",
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 13
        };
        _check = new Button { Content = "Show the refund", Classes = { "std" }, HorizontalAlignment = HorizontalAlignment.Left };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _figures = new StackPanel { Spacing = 4, IsVisible = false };
        // The button is created without content. ShowFiguresAsync sets its label to include the
        // refund amount and places it inside _figures, so it only appears once a quote has loaded.
        _ask = new Button { Classes = { "std", "accent" }, HorizontalAlignment = HorizontalAlignment.Left };
        // This panel stays hidden until AskForCodeAsync gets a successful outcome.
        _confirmPanel = new StackPanel { Spacing = 6, IsVisible = false };
        _otp = new TextBox { PlaceholderText = "6-digit code from the email", Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        _confirm = new Button { Content = "Cancel my purchase now", Classes = { "std", "accent" }, HorizontalAlignment = HorizontalAlignment.Left };

        Title = "Cancel my purchase and refund";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // This text only describes the attempt limits. The window itself keeps no count of tries.
        _confirmPanel.Children.Add(new TextBlock
        {
            Text = "To make sure it is you, a confirmation code was emailed to the address you bought with. Type it here: you get 3 tries, and after 3 wrong codes the licence is locked for 24 hours. When the refund is made, your licence stops working for good.",
            TextWrapping = TextWrapping.Wrap
        });
        _confirmPanel.Children.Add(_otp);
        _confirmPanel.Children.Add(_confirm);

        _intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "You can cancel within 21 days of buying. First deactivate the licence (File → About → Licence → Deactivate this licence). Refunds are made by Polar, the payment provider that sells DrasaLix for us (merchant of record), not by Calmenix. Under Polar's policy the payment fees on the original purchase are not returned, so the refund is what you paid minus those fees. The exact amounts are shown before you confirm anything."
        };
        _codeLabel = new TextBlock { Text = "Your licence code (from the purchase email)", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) };

        var close = new Button { Content = "Close", Classes = { "std" }, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();

        var body = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
        body.Children.Add(new TextBlock { Text = "Cancel my purchase and refund", FontSize = 20, FontWeight = FontWeight.SemiBold });
        body.Children.Add(_intro);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children =
            {
                new HyperlinkButton { Content = "Polar's refund policy", NavigateUri = new Uri("https://polar.sh/docs/features/refunds"), Padding = new Thickness(0) },
                new HyperlinkButton { Content = "Polar's fees", NavigateUri = new Uri("https://polar.sh/docs/merchant-of-record/fees"), Padding = new Thickness(0) }
            }
        });
        body.Children.Add(_codeLabel);
        body.Children.Add(_code);
        body.Children.Add(_check);
        body.Children.Add(_message);
        body.Children.Add(_figures);
        body.Children.Add(_confirmPanel);
        body.Children.Add(close);
        Content = body;

        // Each handler disables its own button while its server call runs and re-enables it in
        // finally. This keeps a second click from sending a duplicate request.
        _check.Click += async (_, _) => await ShowFiguresAsync();
        _ask.Click += async (_, _) => await AskForCodeAsync();
        _confirm.Click += async (_, _) => await ConfirmAsync();
        Opened += (_, _) => _code.Focus();
    }

    /// <summary>The cancelled order was refunded.</summary>
    public bool Refunded { get; private set; }

    /// <summary>The figures that were confirmed, to show again on the result.</summary>
    public LicenseSync.RefundQuote? Done { get; private set; }

    /// <summary>
    /// Problems are shown in red and everything else in gray. ConfirmAsync sets its own colour
    /// after calling this.
    /// </summary>
    private void Say(string text, bool problem)
    {
        _message.Text = text;
        _message.Foreground = problem ? new SolidColorBrush(Color.FromRgb(180, 28, 28)) : Brushes.Gray;
    }

    /// <summary>
    /// Builds a two-column grid with the label in the stretching column and the already formatted
    /// value in an auto-width monospace column, so the amounts line up on the right. The minus flag
    /// only prefixes "− " to the text; the number itself is not changed.
    /// </summary>
    private static Control Row(string label, string value, bool bold = false, bool minus = false)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var weight = bold ? FontWeight.SemiBold : FontWeight.Normal;
        grid.Children.Add(new TextBlock { Text = label, FontWeight = weight });
        var amount = new TextBlock { Text = (minus ? "− " : "") + value, FontWeight = weight, FontFamily = new FontFamily("Menlo, Consolas, monospace") };
        Grid.SetColumn(amount, 1);
        grid.Children.Add(amount);
        return grid;
    }

    private async System.Threading.Tasks.Task ShowFiguresAsync()
    {
        // Hides any earlier figures and the confirmation panel first. A new quote request then
        // cannot leave a confirmation step showing from a previous code.
        _figures.IsVisible = _confirmPanel.IsVisible = false;
        _quote = null;
        _check.IsEnabled = false;
        Say("Contacting the licence server…", false);
        try
        {
            // A null Text is passed as an empty string, so the server call always gets a string.
            var (outcome, quote) = await LicenseSync.RefundQuoteAsync(_code.Text ?? "");
            // A failed outcome and a missing quote are handled the same way: the server's message
            // is shown as a problem and nothing else changes.
            if (!outcome.Ok || quote is null)
            {
                Say(outcome.Message, true);
                return;
            }
            _quote = quote;
            Say("", false);
            // Clearing also removes _ask. It is appended again at the end, below the note.
            _figures.Children.Clear();
            _figures.Children.Add(Row("You paid", quote.Pay(quote.Paid), bold: true));
            _figures.Children.Add(Row("   price", quote.Pay(quote.Price)));
            _figures.Children.Add(Row("   tax", quote.Pay(quote.Tax)));
            _figures.Children.Add(Row("Payment fees kept by Polar (not returned)", quote.Pay(quote.Fee), minus: true));
            // The tax-on-fees row is added only when that amount is positive. With zero kept tax,
            // the list goes straight from fees to the separator.
            if (quote.TaxKept > 0) _figures.Children.Add(Row("Tax on those fees", quote.Pay(quote.TaxKept), minus: true));
            _figures.Children.Add(new Border { Height = 1, Background = Look.RibbonLine, Margin = new Thickness(0, 4) });
            _figures.Children.Add(Row("Refund to your original payment", quote.Pay(quote.Refund), bold: true));
            // The day count picks singular or plural. For example, DaysLeft 1 gives "1 day left"
            // and DaysLeft 3 gives "3 days left".
            _figures.Children.Add(new TextBlock
            {
                Text = $"You can cancel until {quote.Deadline:d MMMM yyyy} ({quote.DaysLeft} day{(quote.DaysLeft == 1 ? "" : "s")} left). Polar makes the refund and confirms the final amount; it can differ by a cent from rounding.",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            _ask.Content = "Cancel my purchase and refund " + quote.Pay(quote.Refund) + "…";
            if (!_figures.Children.Contains(_ask)) _figures.Children.Add(_ask);
            _figures.IsVisible = true;
        }
        finally
        {
            _check.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task AskForCodeAsync()
    {
        _ask.IsEnabled = false;
        Say("Contacting the licence server…", false);
        try
        {
            // Asks the server to email a confirmation code. On success the confirmation panel
            // appears and focus moves to the code box. On failure the message is shown as a
            // problem and the panel stays hidden.
            LicenseSync.Outcome outcome = await LicenseSync.RefundStartAsync(_code.Text ?? "");
            Say(outcome.Message, !outcome.Ok);
            _confirmPanel.IsVisible = outcome.Ok;
            if (outcome.Ok) _otp.Focus();
        }
        finally
        {
            _ask.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task ConfirmAsync()
    {
        _confirm.IsEnabled = false;
        Say("Cancelling and refunding…", false);
        try
        {
            // Sends both the licence code and the typed confirmation code. The quote returned
            // here, not the earlier _quote, becomes Done.
            var (outcome, quote) = await LicenseSync.RefundConfirmAsync(_code.Text ?? "", _otp.Text ?? "");
            if (!outcome.Ok || quote is null)
            {
                Say(outcome.Message, true);
                return;
            }
            Refunded = true;
            Done = quote;
            // Hides every input and the intro text, leaving only the title, the policy links, the
            // result message and Close.
            _figures.IsVisible = _confirmPanel.IsVisible = _check.IsVisible = _code.IsVisible = _codeLabel.IsVisible = _intro.IsVisible = false;
            Say(
                "Your purchase was cancelled. " + quote.Pay(quote.Refund) + " is being refunded to your original payment method; it usually arrives within 5 to 10 business days, and a confirmation was emailed to you. Your licence no longer works.",
                false);
            // Overrides the gray that Say just set, so the success message shows in green and
            // semibold.
            _message.Foreground = new SolidColorBrush(Color.FromRgb(27, 127, 59));
            _message.FontWeight = FontWeight.SemiBold;
        }
        finally
        {
            _confirm.IsEnabled = true;
        }
    }
}
