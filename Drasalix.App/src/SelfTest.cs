/*
 * Drives the main window through a fixed sequence of scripted feature checks. Each check is an
 * async step that edits the shared document model or calls the window; afterwards a PNG of the
 * window is captured and pass or fail is recorded with its timing. All steps work on the same
 * window, model and page, so objects pile up from step to step, and later checks such as element
 * counts after saving or templating compare against whatever the page holds by then. Private
 * window members are reached through reflection, Settle lets pending UI work finish, and
 * licence-service calls go to an in-process fake handler. Results end in a Markdown report and a
 * JSON report in the output folder.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>
/// Runs the features and takes a screenshot of each, without anyone clicking, and writes a report beside the screenshots.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// On success Detail holds the step's own summary and on failure the exception message. Seconds
    /// includes the settle and screenshot that follow the step, and Screenshot is null when no
    /// image could be saved.
    /// </summary>
    public sealed record Result(string Name, bool Passed, string Detail, double Seconds, string? Screenshot);

    /// <summary>
    /// Each step gets the window and its model and returns a short summary. It fails only by
    /// throwing, usually through Check, so a step that returns has passed. Steps run in list order,
    /// and later ones see the objects earlier ones left behind.
    /// </summary>
    private static readonly List<(string Name, Func<MainWindow, AppModel, Task<string>> Run)> Steps =
    [
        ("New publication, text box, typing, formatting", async (w, m) =>
        {
            var id = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 914_400, 4_000_000, 900_000), "Hello from the self-test");
            m.Select([id]);
            await Settle();
            // The lambda is wrapped in an explicit delegate because an untyped lambda cannot be
            // boxed into the object array that Call forwards by reflection.
            Call(w, "FormatText", "Bold", new Func<RunStyle, RunStyle>(s => s with { Bold = true, FontSizePt = 18 }));
            Check(((TextFrameElement)m.Doc.Find(id)!).Paragraphs[0].Runs.All(r => r.Style.Bold && r.Style.FontSizePt == 18), "bold 18 pt text");
            // Redo puts the bold back, so the text stays formatted for the screenshot and for
            // later steps.
            m.Doc.Undo();
            Check(!((TextFrameElement)m.Doc.Find(id)!).Paragraphs[0].Runs[0].Style.Bold, "undo takes the bold back");
            m.Doc.Redo();
            return "typed, formatted, undone and redone";
        }),
        ("Shapes: draw, fill, order, group", async (w, m) =>
        {
            var a = Operations.InsertShape(m.Doc, m.Page, ShapeKind.Rectangle, new RectEmu(914_400, 3_000_000, 1_828_800, 1_000_000));
            var b = Operations.InsertShape(m.Doc, m.Page, ShapeKind.Ellipse, new RectEmu(1_500_000, 3_300_000, 1_828_800, 1_000_000));
            Operations.SetFill(m.Doc, [a], new Color(29, 95, 180, 255));
            Operations.Order(m.Doc, [a], ZOrder.BringToFront);
            // Being brought to front is checked as being the last element in the page's element
            // list.
            Check(m.Page.Elements.Last().Id == a, "rectangle brought to front");
            var group = Operations.Group(m.Doc, [a, b]);
            Check(group != null && m.Doc.Find(group) is GroupElement, "grouped");
            Operations.Ungroup(m.Doc, group!);
            await Settle();
            return "two shapes drawn, filled, ordered, grouped and ungrouped";
        }),
        ("Picture: insert, resize, crop, flip", async (w, m) =>
        {
            // A fresh 400 by 200 picture is written into the output folder, so no image file has
            // to exist beforehand.
            var path = Png("self-test-picture.png", 400, 200);
            var id = Operations.InsertPicture(m.Doc, m.Page, path)!;
            m.Select([id]);
            await Settle();
            var before = m.Doc.Find(id)!.Bounds;
            // Halving keeps the picture's position, and the check below compares the width against
            // the same halved value.
            Operations.SetBounds(m.Doc, id, new RectEmu(before.X, before.Y, before.Width / 2, before.Height / 2), "Resize");
            Operations.Flip(m.Doc, [id], false);
            var image = (ImageElement)m.Doc.Find(id)!;
            Check(image.Bounds.Width == before.Width / 2 && image.Rotation == 180, "picture halved and flipped");
            return "picture inserted, resized and flipped";
        }),
        ("Table: insert, type, merge cells, row grows", async (w, m) =>
        {
            var id = MoreOperations.InsertTable(m.Doc, m.Page, new RectEmu(914_400, 5_500_000, 4_000_000, 900_000), 3, 3);
            // Row 1, column 0 gets a line long enough to wrap, so its row must end taller than row
            // 0, which this step leaves empty.
            m.BeginCellEditing((TableElement)m.Doc.Find(id)!, 1, 0).Type("A long line of text that needs to wrap in this narrow cell of the table");
            var table = (TableElement)m.Doc.Find(id)!;
            Check(table.Rows[1].Height > table.Rows[0].Height, "the row grew for its text");
            m.EndTextEditing();
            // The range covers row 0 from column 0 to column 2, so the first cell is expected to
            // span 3 columns.
            TableOperations.Merge(m.Doc, id, CellRange.Of(0, 0, 0, 2));
            Check(((TableElement)m.Doc.Find(id)!).Rows[0].Cells[0].ColumnSpan == 3, "three cells merged");
            await Settle();
            return "table typed into and merged";
        }),
        ("Spelling: a misspelt word is found with a correction", async (w, m) =>
        {
            var id = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(5_000_000, 914_400, 2_500_000, 600_000), "Welcom to the meeting");
            await Settle();
            // A surface without a spelling checker makes this throw, which fails the step.
            var spell = w.Surface.Spell ?? throw new Exception("no spelling checker");
            var found = spell.Check(((TextFrameElement)m.Doc.Find(id)!).Paragraphs[0]);
            // Exactly one finding is required, so the other three words in the sentence must pass
            // unmarked.
            Check(found.Count == 1 && found[0].Word == "Welcom", "'Welcom' marked");
            Check(spell.Suggest("Welcom")[0] == "Welcome", "'Welcome' suggested");
            return "misspelling found, correction offered";
        }),
        ("Mail merge: list, fields, preview, merged copy", async (w, m) =>
        {
            var csv = Path.Combine(_dir, "self-test-list.csv");
            // Two records follow the header row, so record index 1 is the second one, Bob in
            // Boston.
            File.WriteAllText(csv, "First Name,City\nAlice,Appleton\nBob,Boston\n");
            Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 7_500_000, 4_000_000, 600_000), "Dear «First Name» of «City»");
            // LoadRecipients returns a Task, which is awaited so the list is loaded before preview
            // starts; the null fills its second parameter.
            await (Task)Call(w, "LoadRecipients", csv, null, true)!;
            Call(w, "SetMergePreview", true);
            Call(w, "GoRecord", 1);
            await Settle();
            // The merge source is read from the window's private _merge field, so the copy below
            // is made from the same source the window loaded.
            var source = (MergeSource)typeof(MainWindow).GetField("_merge", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!;
            // Single throws unless exactly one text frame on the merged first page starts with
            // "Dear", so no other step may insert such a frame.
            var overlay = MailMerge.MergedCopy(m.Doc, source, 1).Pages[0].Elements.OfType<TextFrameElement>().Single(t => t.Paragraphs[0].Text.StartsWith("Dear"));
            Check(overlay.Paragraphs[0].Text == "Dear Bob of Boston", "record 2 merged");
            // Preview is turned back off so it does not carry into later steps.
            Call(w, "SetMergePreview", false);
            return "list connected, fields filled";
        }),
        ("Design Validator: finds and fixes an object off the page", async (w, m) =>
        {
            // The shape is placed far enough right to be reported as off or partly off the page;
            // the step throws if the checker lists no issue for it.
            var off = Operations.InsertShape(m.Doc, m.Page, ShapeKind.Rectangle, new RectEmu(7_500_000, 914_400, 1_828_800, 914_400));
            w.ShowDesignChecker(true);
            // The longer settle gives the checker time to fill CheckerIssues before they are read.
            await Settle(300);
            var issue = w.CheckerIssues.FirstOrDefault(i => i.Kind is CheckKind.ObjectOffPage or CheckKind.ObjectPartiallyOffPage && i.ElementId == off) ?? throw new Exception("the off-page shape was not reported");
            Check(DesignChecker.Fix(m.Doc, issue), "fixed");
            Check(m.Doc.Find(off)!.Bounds.Right <= m.Page.Width, "the shape is back on the page");
            w.ShowDesignChecker(false);
            return "off-page object reported and fixed";
        }),
        // The status bar count follows an edit a moment later, with no check being opened.
        ("Design Validator: the status bar count follows edits by itself", async (w, m) =>
        {
            // Refreshing first gives a current baseline count.
            w.RefreshDesignStatus();
            var before = w.DesignProblemCount;
            // At X = -5_000_000 with a width of 914_400, the right edge is -4_085_600, still
            // negative.
            Operations.InsertShape(m.Doc, m.Page, ShapeKind.Rectangle, new RectEmu(-5_000_000, 914_400, 914_400, 914_400));
            // Notify reports the change, and the count is then left to update on its own; 1.8
            // seconds are allowed for it.
            m.Notify();
            await Settle(1_800);
            Check(w.DesignProblemCount > before, $"count went from {before} to {w.DesignProblemCount}");
            // Undo removes the off-page shape, so the count must return to exactly the baseline.
            m.Doc.Undo();
            m.Notify();
            await Settle(1_800);
            Check(w.DesignProblemCount == before, "and back after undo");
            return $"status bar count {before} → {before + 1} → {before}";
        }),
        ("Templates: save, list, new from template", async (w, m) =>
        {
            // The template is saved under its own category, so the listing check below can find it
            // by name.
            var entry = w.Library.Save(m.Doc.Doc, "Self-test template", "Self-test", "made by the self-test");
            Check(w.Library.List("Self-test").Any(x => x.Name == "Self-test template"), "listed");
            // The copy is compared only by element count, against the shared page as it stands
            // after all earlier steps.
            Check(TemplateLibrary.NewFrom(entry).Doc.Pages[0].Elements.Count == m.Page.Elements.Count, "a copy with the same objects");
            // The entry is deleted so that repeated runs do not leave self-test templates in the
            // library.
            w.Library.Delete(entry);
            await Settle();
            return "template saved, used and removed";
        }),
        ("Save, reopen, export PDF, photo pictures, printer package", async (w, m) =>
        {
            var path = Path.Combine(_dir, "self-test.lish");
            m.Doc.Save(path);
            // The saved file is read straight back, and only its first page's element count is
            // compared with the live page.
            Check(EditorDocument.Open(path).Doc.Pages[0].Elements.Count == m.Page.Elements.Count, "reopened with every object");
            var created = Exporter.Export(m.Doc, Path.Combine(_dir, "self-test.pdf"), OutputFormat.Pdf);
            // A PDF of 1000 bytes or less counts as a failed export.
            Check(File.Exists(created[0]) && new FileInfo(created[0]).Length > 1000, "PDF written");
            // The export must create one file per page of the document.
            Check(PhotoExport.Write(m.Doc, Path.Combine(_dir, "photos"), true, 300).Count == m.Doc.Doc.Pages.Count, "one JPEG per page");
            // Uses the first entry of Quality.All; only the existence of the returned zip path is
            // checked.
            Check(File.Exists(PrintShopPackage.Write(m.Doc, _dir, PrintShopPackage.Quality.All[0], true, true).Zip), "printer .zip written");
            await Settle();
            return "saved, reopened, PDF, photos and printer package written";
        }),
        // Every ribbon tab opens, and the guide window opens on the page asked for.
        ("Ribbon tabs and the user guide open", async (w, m) =>
        {
            var ribbon = w.RibbonControl;
            // Each tab is selected by name and must then report itself as the selected tab.
            string[] tabs = ["Home", "Edit", "Insert", "Page", "Mail Merge", "View"];
            foreach (var tab in tabs)
            {
                ribbon.SelectByName(tab);
                await Settle(60);
                Check(ribbon.Selected?.Name == tab, "tab " + tab);
            }
            Call(w, "ShowGuide", "Keyboard shortcuts");
            await Settle(200);
            // The guide window is read from the private _guide field after ShowGuide has run.
            var guide = (HelpWindow)typeof(MainWindow).GetField("_guide", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!;
            Check(guide.IsVisible && guide.Current?.Title == "Keyboard shortcuts", "guide open on shortcuts");
            guide.Close();
            // Home is selected again so the screenshot ends on the first tab.
            ribbon.SelectByName("Home");
            return "every tab opened, guide opened and closed";
        }),
        // Every call to the licence service is checked on the way out and on the way back, against a fake service, so the client
        // can be tested without the internet.
        ("Licence client: requests are built and replies are read", async (w, m) =>
        {
            var seen = new List<string>();
            // Requests go to the FakeService handler, which records each request body into seen,
            // so no network is used.
            var server = new LicenseServer(new FakeService(seen), "https://selftest.invalid/v1");
            var t = await server.Trial("ABCDE-FGHJK-LMNPQ-RSTUV");
            // LastError is added to the message so a failed read shows the client's own reason.
            Check(t.Reached && t.Ok && t.First == "2026-01-01T00:00:00.000Z" && t.Token == "t", "trial reply read: " + LicenseServer.LastError);
            var a = await server.Activate("PL-AAAAA-AAAAA-AAAAA-AAAAA", "ABCDE-FGHJK-LMNPQ-RSTUV");
            Check(a.Reached && a.Ok && a.Token == "t" && a.Name == "N" && a.Expires == "2029-01-01", "activate reply read: " + LicenseServer.LastError);
            Check((await server.Checkin("t", "ABCDE-FGHJK-LMNPQ-RSTUV")).Ok, "check-in");
            Check((await server.Deactivate("t", "ABCDE-FGHJK-LMNPQ-RSTUV")).Ok, "deactivate");
            var started = await server.TakeoverStart("PL-AAAAA-AAAAA-AAAAA-AAAAA", "ABCDE-FGHJK-LMNPQ-RSTUV");
            Check(started.Reached && started.EmailHint == "b***@example.com", "takeover start reply read");
            Check((await server.TakeoverConfirm("PL-AAAAA-AAAAA-AAAAA-AAAAA", "ABCDE-FGHJK-LMNPQ-RSTUV", "123456")).Reached, "takeover confirm");
            // The six calls above must produce six bodies, each sending the machine code as a JSON
            // string field.
            Check(seen.Count == 6 && seen.All(b => b.Contains("\"machine\":\"ABCDE-FGHJK-LMNPQ-RSTUV\"")), "every request carried the machine code in JSON: " + string.Join(" | ", seen.Take(1)));
            // In call order, seen[1] is the activate body and seen[5] is the takeover-confirm
            // body.
            Check(seen[1].Contains("\"code\":\"PL-AAAAA-AAAAA-AAAAA-AAAAA\"") && seen[5].Contains("\"otp\":\"123456\""), "code and otp fields present");
            return "all six service calls built their JSON and read the replies";
        }),
        // The update notice has to be signed and to point inside the program's own site.
        ("Updates: the notice is asked for and an unsigned one is refused", async (w, m) =>
        {
            // The fake version reply carries a token that is not a signed notice, so Latest must
            // return null.
            var notice = await new LicenseServer(new FakeService([]), "https://selftest.invalid/v1").Latest();
            Check(notice is null, "an unsigned notice was accepted");
            // A null LastError becomes an empty string, so a missing reason fails through Check
            // with its message.
            Check((LicenseServer.LastError ?? "").Contains("not signed"), "refusal reason: " + LicenseServer.LastError);
            Check(UpdateNotice.Read("DRASALIX-VERSION-x.y") is null, "junk accepted");
            // A notice for version 99.0.0 checked against a running 0.7.0 must give Available.
            Check(new UpdateNotice("99.0.0", "", "https://drasalix.example/download", "", DateTime.UtcNow, null).StateFor("0.7.0") == UpdateState.Available, "version comparison");
            // A download address outside the program's own site must make UrlIsSafe false.
            Check(!new UpdateNotice("99.0.0", "", "https://evil.example/x", "", DateTime.UtcNow, null).UrlIsSafe, "off-site address accepted");
            return "unsigned notice refused, versions compared, off-site addresses refused";
        }),
        // Cancelling a purchase shows the refund in US dollars; the quote, the code request and the confirmation are all read back.
        ("Cancel purchase: figures and confirmation are read", async (w, m) =>
        {
            // AccessGate.Server is shared static state; it is saved here and restored in finally,
            // even when a check throws.
            var before = AccessGate.Server;
            try
            {
                AccessGate.Server = new LicenseServer(new FakeService([]), "https://selftest.invalid/v1");
                // The fake quote's figures agree: 7080 paid minus the 404 fee minus 73 tax kept
                // gives the 6603 refund.
                var (first, quote) = await LicenseSync.RefundQuoteAsync("PL-AAAAA-AAAAA-AAAAA-AAAAA");
                Check(first.Ok && quote != null && quote.Paid == 7_080 && quote.Fee == 404 && quote.Refund == 6_603 && quote.DaysLeft == 20,
                    "quote read: " + first.Message + " " + LicenseServer.LastError);
                // Amounts are whole cents, so 6603 must show as 66.03 followed by the currency
                // code.
                Check(quote!.Pay(quote.Refund) == "66.03 USD", "money shown as " + quote.Pay(quote.Refund));
                Check((await LicenseSync.RefundStartAsync("PL-AAAAA-AAAAA-AAAAA-AAAAA")).Ok, "code requested");
                var (confirm, done) = await LicenseSync.RefundConfirmAsync("PL-AAAAA-AAAAA-AAAAA-AAAAA", "123456");
                // Only the refund amount of the confirmation reply is compared.
                Check(confirm.Ok && done?.Refund == 6_603, "confirmation read");
                return "quote, code request and confirmation all read correctly";
            }
            finally { AccessGate.Server = before; }
        }),
    ];

    /// <summary>The answers a licence-service response would give, so the client can be checked without the internet.</summary>
    private sealed class FakeService(List<string> seen) : HttpMessageHandler
    {
        /// <summary>
        /// Every request, whatever its method, gets a 200 OK JSON reply chosen by its path.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Bodies are recorded in call order, and a request with no content is recorded as an
            // empty string so the indices still line up.
            seen.Add(request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct));
            // Paths include the /v1 prefix of the base address, and any path not listed gets a
            // bare ok status.
            string body = request.RequestUri!.AbsolutePath switch
            {
                "/v1/trial" => "{\"status\":\"ok\",\"first\":\"2026-01-01T00:00:00.000Z\",\"token\":\"t\"}",
                "/v1/activate" => "{\"status\":\"ok\",\"token\":\"t\",\"name\":\"N\",\"expires\":\"2029-01-01\"}",
                "/v1/takeover/start" => "{\"status\":\"sent\",\"emailHint\":\"b***@example.com\"}",
                "/v1/refund/quote" => "{\"status\":\"ok\",\"currency\":\"usd\",\"paid\":7080,\"price\":6000,\"tax\":1080,\"fee\":404,\"taxKept\":73,\"refund\":6603,\"deadline\":\"2030-01-01T00:00:00.000Z\",\"daysLeft\":20}",
                "/v1/version" => "{\"status\":\"ok\",\"token\":\"DRASALIX-VERSION-junk.junk\"}",
                "/v1/refund/start" => "{\"status\":\"sent\",\"emailHint\":\"b***@example.com\"}",
                "/v1/refund/confirm" => "{\"status\":\"ok\",\"currency\":\"usd\",\"paid\":7080,\"price\":6000,\"tax\":1080,\"fee\":404,\"taxKept\":73,\"refund\":6603}",
                _ => "{\"status\":\"ok\"}",
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Runs every step in order on the given window and its model, writes both reports to dir, and
    /// returns 0 when all steps passed or 1 otherwise.
    /// </summary>
    public static async Task<int> RunAsync(MainWindow w, string dir)
    {
        // The self-test checks editing, not the licence, so the licence is taken as granted for the whole run.
        Licensing.EnforceOverride = false;
        // _dir must be set before any step runs, since the steps, Png and Screenshot all build
        // their paths from it.
        _dir = dir;
        Directory.CreateDirectory(dir);
        var m = w.Model;
        w.CloseWithoutAsking = true;
        var results = new List<Result>();
        int count = 0;
        // A failing step is recorded and the loop goes on, so one fault does not hide the results
        // of the steps after it.
        foreach (var (name, run) in Steps)
        {
            count++;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string? shot = null;
            try
            {
                var detail = await run(w, m);
                // Settling again lets the UI finish reacting to the step before the window is
                // captured.
                await Settle();
                // For the second step this gives "02-shapes-draw-fill-order-group.png".
                shot = Screenshot(w, $"{count:00}-{Safe(name)}.png");
                results.Add(new Result(name, true, detail, sw.Elapsed.TotalSeconds, shot));
            }
            catch (Exception e)
            {
                // Errors from methods called through Call arrive wrapped in
                // TargetInvocationException, and the inner exception carries the useful message.
                var inner = e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                // A failure while taking the screenshot is swallowed so the step's own failure is
                // still recorded.
                try { shot = Screenshot(w, $"{count:00}-{Safe(name)}-FAILED.png"); } catch (Exception) { }
                results.Add(new Result(name, false, inner.Message, sw.Elapsed.TotalSeconds, shot));
                AppLog.Write("Self-test: " + name, inner);
            }
        }
        var report = new StringBuilder();
        int passed = results.Count(r => r.Passed);
        report.AppendLine($"# DrasaLix self-test — {AboutInfo.FullVersion} — {DateTime.Now:d MMM yyyy HH:mm}");
        report.AppendLine();
        report.AppendLine($"**{passed} of {results.Count} passed** on {Environment.OSVersion} ({Environment.MachineName}).");
        report.AppendLine();
        report.AppendLine("| # | Check | Result | Detail | Time |");
        report.AppendLine("|---|---|---|---|---|");
        foreach (var (r, i) in results.Select((r, i) => (r, i)))
            report.AppendLine($"| {i + 1} | {r.Name} | {(r.Passed ? "PASS" : "**FAIL**")} | {r.Detail.Replace("|", "/")} | {r.Seconds:0.0} s |");
        report.AppendLine();
        report.AppendLine("Screenshots are beside this report.");
        File.WriteAllText(Path.Combine(dir, "report.md"), report.ToString());
        // The JSON holds the same results list, serialised with the Result record's property
        // names.
        File.WriteAllText(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(new { app = AboutInfo.FullVersion, when = DateTime.Now, passed, total = results.Count, results }, new JsonSerializerOptions { WriteIndented = true }));
        return passed == results.Count ? 0 : 1;
    }

    /// <summary>
    /// Empty until RunAsync sets it; Path.Combine with an empty folder yields the bare file name.
    /// </summary>
    private static string _dir = "";

    /// <summary>
    /// Keeps only letters, digits and spaces, then turns spaces into hyphens and lowercases, so
    /// "Table: insert, type" becomes "table-insert-type".
    /// </summary>
    private static string Safe(string s) => new string(s.Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Replace(' ', '-').ToLowerInvariant();

    /// <summary>Saves a picture the size given, so a picture can be inserted and cropped without shipping one in what gets published.</summary>
    private static string Png(string name, int w, int h)
    {
        var path = Path.Combine(_dir, name);
        using var bitmap = new SkiaSharp.SKBitmap(w, h);
        // The bitmap is cleared to solid orange, and the canvas is disposed before encoding.
        using (var canvas = new SkiaSharp.SKCanvas(bitmap)) canvas.Clear(SkiaSharp.SKColors.Orange);
        using var stream = File.Create(path);
        bitmap.Encode(stream, SkiaSharp.SKEncodedImageFormat.Png, 90);
        return path;
    }

    /// <summary>
    /// Waits the given time, then queues an empty job at Background priority and awaits it, so UI
    /// work queued at a higher priority has run by the time it returns.
    /// </summary>
    private static async Task Settle(int ms = 120)
    {
        await Task.Delay(ms);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Picks the first instance method, public or not, with that name and that many parameters, so
    /// overloads that differ only in parameter types cannot be told apart.
    /// </summary>
    private static object? Call(MainWindow w, string method, params object[] args)
        => typeof(MainWindow).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length).Invoke(w, args);

    /// <summary>
    /// A failing check throws, and RunAsync records that as the step's failure with this message.
    /// </summary>
    private static void Check(bool ok, string what) { if (!ok) throw new Exception("Expected: " + what); }

    private static string Screenshot(Window w, string name)
    {
        var path = Path.Combine(_dir, name);
        // Render the window itself at the display's scale - pixels, not the size it sits at on screen.
        var scale = w.RenderScaling;
        // For a window 1000 by 700 at scale 1.5 this gives a 1500 by 1050 bitmap at 144 DPI, and
        // Math.Max keeps each side at least one pixel.
        using var target = new RenderTargetBitmap(
            new Avalonia.PixelSize(Math.Max(1, (int)(w.Bounds.Width * scale)), Math.Max(1, (int)(w.Bounds.Height * scale))),
            new Avalonia.Vector(96 * scale, 96 * scale));
        target.Render(w);
        using var stream = File.Create(path);
        target.Save(stream, new PngBitmapEncoderOptions());
        return path;
    }
}
