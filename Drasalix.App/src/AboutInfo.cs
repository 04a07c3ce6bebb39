/*
 * Holds the program's fixed identity values and the helpers behind the About screens. These
 * helpers open the buy or download address, read embedded text resources, and build a multi-line
 * report of version and runtime details. The last helper turns a small markdown subset into an
 * Avalonia panel. Text and Render work as a pair: Text fetches a resource body by name and Render
 * lays it out, so a missing resource gives an empty string and then an empty panel.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>Where DrasaLix came from, and the texts About the app offers.</summary>
public static class AboutInfo
{
    public const string ProductName = "DrasaLix";
    public const string Company = "Calmenix";
    public const string Channel = "";
    public const string ReleaseDate = "20 October 2026";
    public const string CopyrightYear = "2026";

    public const string UpdatesUrl = "https://drasalix.calmenix.example/download";
    public const string BuyUrl = "https://buy.polar.sh/polar_cl_CHECKOUT_ID_PLACEHOLDER";
    public const string SupportEmail = "drasalix-help@calmenix.example";

    /// <summary>
    /// These are readonly statics, not const, so callers read them at run time instead of having
    /// the value inlined.
    /// </summary>
    public static readonly bool SiteLive = true;
    public static readonly bool LegalTextsReviewed = true;

    public static void OpenBuy()
    {
        // When the site flag is set, the buy address is opened and the mail fallback below is
        // skipped.
        if (SiteLive)
        {
            IssueReport.OpenUrl(BuyUrl);
            return;
        }

        // The body must already be percent-encoded for a mailto link: %0D%0A is CRLF, and only the
        // inserted machine code and version are escaped, so characters such as & or spaces in them
        // cannot break the query string.
        string body =
            "Hello,%0D%0A%0D%0A" +
            "I would like to buy a DrasaLix licence.%0D%0A%0D%0A" +
            $"My machine code: {Uri.EscapeDataString(Licensing.Machine)}%0D%0A" +
            $"DrasaLix version: {Uri.EscapeDataString(FullVersion)}%0D%0A%0D%0A";
        IssueReport.OpenUrl(
            $"mailto:{SupportEmail}?subject=DrasaLix%20licence&body={body}");
    }

    public static void OpenUpdates() => IssueReport.OpenUrl(UpdatesUrl);

    /// <summary>Version, with the flavor in brackets when this build has one.</summary>
    public static string FullVersion =>
        Channel.Length > 0
            ? $"{MainWindow.AppVersion} ({Channel})"
            : MainWindow.AppVersion;

    /// <summary>The plain-text body of an about page (embedded in the program).</summary>
    public static string Text(string name)
    {
        using Stream? body = typeof(AboutInfo).Assembly
            .GetManifestResourceStream("About." + name);
        // Resources are looked up as "About." plus the name, so Text("Licence") reads
        // "About.Licence"; when it isn't embedded the result is an empty string instead of an
        // exception.
        if (body is null) return "";
        using StreamReader reader = new StreamReader(body);
        // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise, and both reader
        // and stream are disposed on return.
        return reader.ReadToEnd();
    }

    /// <summary>Versions and the machine in use, for a report.</summary>
    public static string Details()
    {
        string[]? message = ["DrasaLix " + FullVersion,
            "Released: " + ReleaseDate,
            $"System: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
            ".NET: " + RuntimeInformation.FrameworkDescription,
            "Installed in: " + AppContext.BaseDirectory];

        // The five entries are joined with a bare LF, with no trailing newline.
        return String.Join("\n", message);
    }

    /// <summary>
    /// Readable text for the simple markdown the texts use: # title, ## section,
    /// "- " list items, blank lines between paragraphs. The text is selectable.
    /// </summary>
    public static Control Render(string text)
    {
        StackPanel panel = new StackPanel { Spacing = 4 };
        panel.Margin = new Thickness(18, 14, 24, 18);
        panel.MaxWidth = 760;
        panel.HorizontalAlignment = HorizontalAlignment.Left;
        // CR characters are dropped first so CRLF text splits the same as LF. Lines are trimmed
        // only at the end, so a line of spaces counts as blank, while leading spaces stay and stop
        // a marker from matching.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimEnd();
            if (line.Length == 0)
                continue;
            // "# " and "## " don't overlap, because "## x" has "#" as its second character, not a
            // space. So "## Terms" becomes a 14.5-point heading reading "Terms".
            if (line.StartsWith("# "))
                panel.Children.Add(new SelectableTextBlock
                {
                    Text = line.Substring(2),
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            else if (line.StartsWith("## "))
                panel.Children.Add(new SelectableTextBlock
                {
                    Text = line.Substring(3),
                    FontSize = 14.5,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 2)
                });
            else if (line.StartsWith("- "))
            {
                // A list item is a two-column grid with an 18-pixel bullet column, and the text
                // fills the rest so that wrapped lines stay indented past the bullet.
                Grid item = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("18,*"),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                // The bullet is a plain TextBlock, so selecting the item's text leaves it out.
                item.Children.Add(new TextBlock { Text = "•" });
                SelectableTextBlock text2 = new SelectableTextBlock
                {
                    Text = line.Substring(2),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19
                };
                // Without this the text would sit in column 0, on top of the bullet.
                Grid.SetColumn(text2, 1);
                item.Children.Add(text2);
                panel.Children.Add(item);
            }
            else
                panel.Children.Add(new SelectableTextBlock
                {
                    Text = line,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                    Margin = new Thickness(0, 0, 0, 4)
                });
        }
        return panel;
    }
}
