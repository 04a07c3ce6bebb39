/*
 * Checks for a newer version and shows the answer in a banner, and builds the ribbon's text-wrap
 * menu, which sets wrap mode or wrap gap on the selected elements. CheckForUpdateAtStart starts
 * the automatic check on a background task, which then calls CheckForUpdateAsync on the UI thread
 * because that method changes settings and banner controls. WrapItems reads the current selection
 * to decide which items are checked and enabled. SetWrap and SetWrapGap change the document
 * through Operations, call Notify and then give focus back to the canvas. The file also holds
 * file-picker types, choice tables and a rectangle overlap test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using SkiaSharp;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Ask whether a newer version exists and show the answer in the banner. The automatic check runs at
    /// most once in 23 hours and stays quiet about a version you dismissed.</summary>
    public async Task<Drasalix.Core.Licensing.UpdateNotice?> CheckForUpdateAsync(bool manual)
    {
        // An automatic check is skipped when checks are turned off or the last one was under 23
        // hours ago, so a check 22 hours ago means no call now. A manual check ignores both
        // conditions.
        if (!manual && (!_settings.CheckForUpdates ||
                        (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(23))))
            return null;
        // When UpdateSource is set it replaces the call to the licensing server.
        var notice = await (UpdateSource?.Invoke() ?? Drasalix.Core.Licensing.AccessGate.Server.Latest());
        if (notice is null) return null;
        // The time is saved only after a notice comes back, so a null answer does not start a new
        // 23-hour wait.
        _settings.LastUpdateCheck = DateTime.UtcNow;
        _settings.Save();
        _pendingUpdate = notice;
        var state = notice.StateFor(AppVersion);
        // A dismissed version is hidden only when it is newer, is the one that was dismissed, and
        // the check is automatic. A manual check always shows it.
        bool dismissed = state == Drasalix.Core.Licensing.UpdateState.Newer
                        && _settings.DismissedUpdate == notice.Latest && !manual;
        if (state == Drasalix.Core.Licensing.UpdateState.Unknown || dismissed)
        {
            if (_updateBanner is not null) _updateBanner.IsVisible = false;
            return notice;
        }
        _updateText.Text = UpdateSentence(notice, AppVersion);
        if (_updateDownload is not null)
        {
            // The button says Update now when the update can be installed in place. Otherwise it
            // is shown only if the notice's download link passes UrlIsSafe.
            bool now = CanUpdateInPlace(notice);
            _updateDownload.Content = now ? "Update now" : "Download…";
            _updateDownload.IsVisible = now || notice.UrlIsSafe;
        }
        if (_updateBanner is not null) _updateBanner.IsVisible = true;
        return notice;
    }

    /// <summary>Check for an update in the background when the window starts, if there is a server to ask.</summary>
    private void CheckForUpdateAtStart()
    {
        if (!Licensing.Enforced && UpdateSource is null) return; // nothing to ask without a server

        Task.Run(async () =>
        {
            // Any failure is written to the log, since nothing waits on this task.
            try { await Dispatcher.UIThread.InvokeAsync(() => CheckForUpdateAsync(false)); }
            catch (Exception ex) { AppLog.Write("Update check", ex); }
        });
    }

    /// <summary>The ribbon group that sets how text wraps around the selected objects.</summary>
    private Control WrapGroup() => Rb.Group("Text Wrap", null,
        Rb.LargeMenu("Wrap", "Text Wrap", WrapItems, "Make the text of boxes behind this object flow around it"));

    private IEnumerable<object> WrapItems()
    {
        var sel = _m.SelectedElements.ToList();
        bool any = sel.Count > 0;
        // When the selection is empty or the elements have different wrap modes, mode is null and
        // no item gets a check mark. The gap below works the same way.
        var mode = any && sel.All(e => e.Wrap == sel[0].Wrap) ? sel[0].Wrap : (WrapMode?)null;
        var gap = any && sel.All(e => TextWrap.MarginOf(e) == TextWrap.MarginOf(sel[0])) ? TextWrap.MarginOf(sel[0]) : (long?)null;
        yield return Rb.Item("None: text runs over or under it", () => SetWrap(WrapMode.None), enabled: any, check: mode == WrapMode.None);
        yield return Rb.Item("Around: text stays clear of the object on every side", () => SetWrap(WrapMode.Around), enabled: any, check: mode == WrapMode.Around);
        yield return Rb.Item("Top and Bottom: nothing beside the object", () => SetWrap(WrapMode.TopAndBottom), enabled: any, check: mode == WrapMode.TopAndBottom);
        yield return new Separator();
        foreach (var (text, value) in WrapGaps)
        {
            // Each item's action uses its own gap value. Values are in EMU, at 914400 per inch, so
            // 0.1 in is 91440.
            var emu = value;
            yield return Rb.Item("Gap: " + text, () => SetWrapGap(emu), enabled: any, check: gap == emu);
        }
    }

    private void SetWrap(WrapMode mode)
    {
        var ids = _m.Selection.ToList();
        // With nothing selected this does nothing, which matches the menu items being disabled.
        if (ids.Count == 0) return;
        Operations.SetTextWrap(_m.Doc, ids, mode);
        _m.Notify();
        Say(mode switch
        {
            WrapMode.None => "Text no longer flows around the selection.",
            WrapMode.Around => "Text in boxes behind the selection now flows around it. Move or resize it and the text follows.",
            _ => "Text in boxes behind the selection now stops above it and carries on below it.",
        });
        // Focus goes back to the canvas so keyboard input reaches it after the menu closes.
        _canvas.Focus();
    }

    private void SetWrapGap(long emu)
    {
        var ids = _m.Selection.ToList();
        if (ids.Count == 0) return;
        Operations.SetWrapGap(_m.Doc, ids, emu);
        _m.Notify();
        _canvas.Focus();
    }

    private static readonly string[] PictureExtensions =
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".wmf", ".emf", ".webp" };
    /// <summary>
    /// The open dialog accepts both .pub and .lish files. LishType allows only the app's own
    /// format.
    /// </summary>
    private static readonly FilePickerFileType PubType =
        new("Publisher and DrasaLix files") { Patterns = new[] { "*.pub", "*.lish" } };
    private static readonly FilePickerFileType LishType =
        new("DrasaLix document") { Patterns = new[] { "*.lish" } };

    // Bleed and resolution choices
    private static readonly float[] BleedChoices = { 0, 9, 18 };
    private static readonly int[] DpiChoices = { 150, 200, 300 };

    /// <summary>How far wrapped text keeps from an object, in EMU.</summary>
    private static readonly (string Text, long Emu)[] WrapGaps =
    {
        ("0 in (touching)", 0), ("0.05 in", 45720), ("0.1 in (usual)", 91440), ("0.2 in", 182880),
        ("0.3 in", 274320), ("0.5 in", 457200),
    };

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect. For
    /// example, a with Right 10 and b at X 10 gives 10 &lt; 10, which is false.
    /// </summary>
    internal static bool Intersects(RectEmu a, RectEmu b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    private object Cols(int n)
    {
        string label = n == 1 ? "One column" : $"{n} columns";
        // Checked only when there is a current frame with exactly n columns. With no frame the
        // value is null, which never equals n.
        return Rb.Item(label, () => SetColumns(n), check: CurrentFrame()?.Columns == n);
    }

    private sealed class TextControls
    {
        public ComboBox Font;
        public SizeBox Size;
        public ToggleButton Bold;
        public ToggleButton Italic;
        public ToggleButton Underline;
        public ToggleButton Strike;
        public ToggleButton Super;
        public ToggleButton Sub;
        public ToggleButton[] Align;
        public ColorButton Color;
    }
}
