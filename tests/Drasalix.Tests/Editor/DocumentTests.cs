/*
 * Tests the editor document's undo stack, off-page parking and native file format, and supplies
 * helpers that the other editor tests import. In converts inches to EMU, Temp gives a path in a
 * new temporary directory, and Png writes a small PNG whose colour depends on its size. The
 * constructor sets the gate override to false before each test.
 */
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;
using Xunit;

namespace Drasalix.Tests.Editor;

public class DocumentTests
{
    public DocumentTests() => AccessGate.EnforceOverride = false;

    /// <summary>
    /// There are 914,400 EMU per inch and fractions are truncated, so 0.5 becomes 457,200.
    /// </summary>
    internal static RectEmu In(double x, double y, double w, double h) =>
        new((long)(x * 914400), (long)(y * 914400), (long)(w * 914400), (long)(h * 914400));

    internal static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("drasalix-editor").FullName, name);

    internal static string Png(int w, int h, string? path = null)
    {
        path ??= Temp("p.png");
        using var bmp = new SkiaSharp.SKBitmap(w, h);
        // The colour comes from the size, so pictures of different sizes encode to different
        // bytes; the byte cast keeps only the low 8 bits.
        bmp.Erase(new SkiaSharp.SKColor((byte)w, 0, (byte)h));
        File.WriteAllBytes(path, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    [Fact]
    public void Undo_Redo_RestoreTheDocumentAndCoalesceABurst()
    {
        var d = EditorDocument.New();
        var id = Operations.InsertShape(d, d.Doc.Pages[0], ShapeKind.Rectangle, In(1, 1, 1, 1));
        Operations.Move(d, [id], 100, 0, "drag");
        // Two moves with the same name "drag" coalesce into one undo step.
        Operations.Move(d, [id], 100, 0, "drag");
        Assert.Equal(In(1, 1, 1, 1).X + 200, d.Find(id).Bounds.X);
        d.Undo();                                   // one step for the whole drag
        Assert.Equal(In(1, 1, 1, 1).X, d.Find(id).Bounds.X);
        Assert.Equal("Move", d.RedoName);
        d.Redo();
        Assert.Equal(In(1, 1, 1, 1).X + 200, d.Find(id).Bounds.X);
        // Undoing the move and then the insert empties the history.
        d.Undo(); d.Undo();
        Assert.Null(d.Find(id));
        Assert.False(d.CanUndo);
        Operations.Move(d, [], 5, 5);               // nothing selected: no step
        Assert.False(d.CanUndo);
    }

    [Fact]
    public void Edit_ThatThrowsWithoutChangeLeavesNoStep_AndTakeBackIsNotRedoable()
    {
        var d = EditorDocument.New();
        // An edit that throws before changing anything rethrows and records no step.
        Assert.Throws<InvalidOperationException>(() => d.Edit("x", () => throw new InvalidOperationException()));
        Assert.False(d.CanUndo);
        Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 2, 1), "hi");
        // TakeBack drops the last step without making it redoable and leaves the document clean.
        d.TakeBack();
        Assert.False(d.CanRedo);
        Assert.False(d.Dirty);
    }

    [Fact]
    public void MovedOffThePage_ParksInTheScratchColumn()
    {
        var d = EditorDocument.New();
        var id = Operations.InsertShape(d, d.Doc.Pages[0], ShapeKind.Rectangle, In(1, 1, 1, 1));
        // A 30-inch shift puts the shape off the page, so it moves into Scratch, at or to the
        // right of the scratch box. Undo removes Scratch again.
        Operations.Move(d, [id], 30 * 914400, 0);
        Assert.Contains(d.Doc.Scratch!.Elements, e => e.Id == id);
        Assert.True(EditorDocument.ScratchBox(d.Doc.Pages[0]).X <= d.Find(id).Bounds.X);
        d.Undo();
        Assert.Null(d.Doc.Scratch);
    }

    [Fact]
    public void NativeFile_SaveAndOpen_RoundTripsPagesAndPictures()
    {
        var d = EditorDocument.New();
        var pic = Png(4, 4);
        var img = Operations.InsertPicture(d, d.Doc.Pages[0], pic)!;
        Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 3, 2, 1), "Hello");
        var path = Temp("doc" + EditorDocument.NativeExtension);
        // Saving clears Dirty.
        d.Save(path);
        Assert.False(d.Dirty);
        Assert.True(NativeFile.IsNative(path));
        var back = EditorDocument.Open(path);
        var e = (ImageElement)back.Find(img);
        // The picture's base64 data survives the save and the reopen.
        Assert.Equal(d.Doc.Resources[e.ResourceId].DataBase64, back.Doc.Resources[e.ResourceId].DataBase64);
        Assert.Contains(back.Doc.Pages[0].Elements.OfType<TextFrameElement>(), t => t.Paragraphs[0].Text == "Hello");
        Assert.False(NativeFile.IsNative(pic));
    }

    [Fact]
    public void NativeFile_KeepsOnlyUsedPictures_AndRefusesANewerFormat()
    {
        var d = EditorDocument.New();
        var img = Operations.InsertPicture(d, d.Doc.Pages[0], Png(4, 4))!;
        Operations.InsertPicture(d, d.Doc.Pages[0], Png(6, 6));
        // Only the 6 × 6 picture is still placed, so the saved file keeps one resource.
        Operations.Delete(d, [img]);
        var path = Temp("doc.lish");
        d.Save(path);
        Assert.Single(NativeFile.Load(path).Resources);
        // The native file is a zip. Replacing manifest.json with format version 2 makes Open
        // refuse the file with a message containing "newer".
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            zip.GetEntry("manifest.json")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            w.Write("{\"FormatVersion\": 2}");
        }
        Assert.Contains("newer", Assert.Throws<InvalidDataException>(() => EditorDocument.Open(path)).Message);
    }
}
