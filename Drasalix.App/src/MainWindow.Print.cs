using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Drasalix.Editor;

namespace Drasalix.App;

// File ▸ Print: saving the print-ready PDF, opening files in their own program, and the Print page's option lists.
public sealed partial class MainWindow
{
    /// <summary>Save as PDF…: the planned sheets as one print-ready PDF, where the user chooses.</summary>
    async Task SavePrintPdfAsync(List<Sheet> sheets, string suffix = "")
    {
        if (sheets.Count == 0) { Say("Nothing to print."); return; }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the print-ready PDF",
            SuggestedFileName = Path.GetFileNameWithoutExtension(DocName()) + suffix + ".pdf",
            DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            await Task.Run(() => PrintPlanner.WritePdf(sheets, path, PrintSides.OneSided));
            HideBackstage();
            Say($"Saved {Path.GetFileName(path)}: {sheets.Count} sheet side(s).");
        }
        catch (Exception ex) { AppLog.Write("Save print PDF", ex); await Ui.Info(this, "Could not save the PDF", ex.Message); }
    }

    /// <summary>Opens a file in the program the system uses for it.</summary>
    void OpenWithSystem(string file) => IssueReport.OpenUrl(file);

    /// <summary>A list of choices on the Print page; picking one calls <paramref name="pick"/> with its index.</summary>
    Control Option(IEnumerable<string> items, int selected, Action<int> pick)
    {
        var group = Guid.NewGuid().ToString("N");
        var list = new StackPanel { Spacing = 2 };
        int i = 0;
        foreach (var text in items)
        {
            int index = i++;
            var radio = new RadioButton { Content = text, GroupName = group, IsChecked = index == selected };
            radio.IsCheckedChanged += (_, _) => { if (radio.IsChecked == true) pick(index); };
            list.Children.Add(radio);
        }
        return list;
    }

    /// <summary>Keeps the layout choice with the publication and builds the Print page again for the new settings.</summary>
    void Reopen()
    {
        RememberPrintLayout();
        _backstage.Show("Print");
    }

    static TextBlock Label(string s) => new() { Text = s, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
}
