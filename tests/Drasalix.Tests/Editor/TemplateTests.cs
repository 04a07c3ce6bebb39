/*
 * Tests TemplateLibrary in a temporary folder: saving with a preview image, listing, creating
 * unsaved documents from entries, renaming, moving between categories, deleting and bulk import.
 * Names and categories are normalised, and name clashes get numbered suffixes.
 */
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class TemplateTests
{
    public TemplateTests() => AccessGate.EnforceOverride = false;

    [Fact]
    public void Library_SaveListNewFromRenameMoveDelete()
    {
        var lib = new TemplateLibrary(Temp("lib"));
        var d = EditorDocument.New();
        Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 1), "Flyer");
        var t = lib.Save(d.Doc, "Sale/Flyer", "", "spring");
        // The slash in the name becomes a dash, and an empty category falls back to
        // DefaultCategory.
        Assert.Equal(("Sale-Flyer", TemplateLibrary.DefaultCategory, "spring"), (t.Name, t.Category, t.Description));
        // Each saved template gets a PNG preview next to it.
        Assert.True(File.Exists(Path.ChangeExtension(t.Path, ".png")));
        var fresh = TemplateLibrary.NewFrom(t);
        // A document made from a template has no path, so it has to be saved to a new file.
        Assert.Null(fresh.Path);
        Assert.Equal("Flyer", fresh.Doc.Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text);
        lib.Save(d.Doc, "Other", "");
        lib.Rename(t, "Poster");
        // Renaming to a name that differs from an existing one only in case throws IOException.
        Assert.Throws<IOException>(() => lib.Rename(lib.List().First(x => x.Name == "Poster"), "other"));
        lib.Move(lib.List().First(x => x.Name == "Poster"), "Events");
        Assert.Equal(["Events", "General"], lib.Categories());
        // Category names are matched without regard to case.
        lib.Delete(lib.List("events").Single());
        Assert.Equal(["General"], lib.Categories());
    }

    [Fact]
    public void Import_AddsNativeAndPubFiles_AndReportsFailures()
    {
        var d = EditorDocument.New();
        var lish = Temp("Card.lish");
        d.Save(lish);
        var junk = Temp("Broken.pub");
        File.WriteAllText(junk, "not a publication");
        var lib = new TemplateLibrary(Temp("lib"));
        var (ok, failed) = lib.Import([lish, lish, Path.Combine("Data", "14.0-REG-TXT1-pub2010.pub"), junk], "Cards");
        // The second copy of the same file gets "(2)", and a .pub file is imported under its file
        // name.
        Assert.Equal(["Card", "Card (2)", "14.0-REG-TXT1-pub2010"], ok.Select(e => e.Name));
        // A category typed with a trailing space is the same folder, so the name still moves on.
        Assert.Equal("Card (3)", lib.Import([lish], "Cards ").Imported.Single().Name);
        // Unreadable files are reported with their path and do not stop the import.
        Assert.Equal(junk, failed.Single().File);
        Assert.NotEmpty(TemplateLibrary.NewFrom(ok[2]).Doc.Pages);
    }
}
