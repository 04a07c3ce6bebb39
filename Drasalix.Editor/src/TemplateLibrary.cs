using System.Text.Json.Serialization;
using Drasalix.Core.Ir;
using Drasalix.Core.Engine;
using Drasalix.Writers;
using SkiaSharp;

namespace Drasalix.Editor;

/// <summary>
/// An entry of the library, storing a saved document (<c>.lish</c>),
/// its thumbnail (<c>.png</c>), and metadata (<c>.json</c>).
/// Files live in <c>&lt;root&gt;/&lt;category&gt;/&lt;name&gt;.*</c>.
/// </summary>
public sealed record TemplateEntry(
    string Name,
    string Category,
    string Path,
    string ThumbnailPath,
    DateTime Modified,
    string? ImportedFrom,
    string? Description)
{
    /// <summary>
    /// Category and Name together identify a template, because the same name may appear in
    /// different categories.
    /// </summary>
    public string Key => Category + "/" + Name;
}

/// <summary>
/// The template library — ready-to-use designs as <em>any</em> Drasalix
/// document (including the recommended <c>.pub</c> import), organised in
/// folders by category (<c>General</c> by default). The whole design
/// comes — background, page size, marked image areas. Templates the user
/// deliberately placed into Publisher's own folders can be imported as well.
/// </summary>
public sealed class TemplateLibrary
{
    public const string DefaultCategory = "General";

    public string Root { get; }

    public TemplateLibrary(string root) => Root = root;

    private static string Safe(string name)
    {
        // Replaces invalid file-name characters and both path separators with '-'. This stops a
        // name or category from reaching outside its folder. Leading and trailing dots and spaces
        // are trimmed, so ".." and "   " are both empty afterwards.
        var s = new string(name.Trim().Select(ch
            => Path.GetInvalidFileNameChars().Contains(ch) || ch is '/' or '\\' ? '-' : ch).ToArray())
            .Trim('.', ' ');
        // An input that ends up empty falls back to "Template", so the result is never an empty
        // file name.
        return s.Length == 0 ? "Template" : s;
    }

    /// <summary>The library's categories (folders), sorted.</summary>
    public IReadOnlyList<string> Categories()
        => !Directory.Exists(Root) ? new List<string>()
            : Directory.GetDirectories(Root).Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>All templates, sorted by category and name. Pass
    /// <paramref name="category"/> to filter to a single folder.</summary>
    public IReadOnlyList<TemplateEntry> List(string? category = null)
    {
        if (!Directory.Exists(Root)) return Array.Empty<TemplateEntry>();
        var list = new List<TemplateEntry>();
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var cat = Path.GetFileName(dir)!;
            // A filter that names a category matches its folder in any case, so that "general"
            // finds "General".
            if (category is not null && !cat.Equals(category, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var file in Directory.GetFiles(dir, "*.lish"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var meta = ReadNote(Path.ChangeExtension(file, ".json"));
                list.Add(new TemplateEntry(name, cat, file,
                    Path.ChangeExtension(file, ".png"), File.GetLastWriteTime(file),
                    meta?.ImportedFrom, meta?.Description));
            }
        }
        return list.OrderBy(t => t.Category, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static Note? ReadNote(string path)
    {
        // A missing or unreadable note counts as no metadata. The entry is still listed, only
        // without ImportedFrom and Description.
        try { return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<Note>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Files the document as a template and generates its thumbnail.</summary>
    public TemplateEntry Save(PubDocument doc, string name, string category,
        string? description = null, string? importedFrom = null)
    {
        category = Safe(string.IsNullOrWhiteSpace(category) ? DefaultCategory : category);
        name = Safe(name);
        var dir = Path.Combine(Root, category);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".lish");
        // Stores a deep copy made by a JSON round trip, so that overwriting Source does not change
        // the caller's document.
        var clone = PubIrJson.Deserialize(PubIrJson.Serialize(doc));
        clone.Source = new SourceInfo { FileName = name, Reader = "template" };
        NativeFile.Save(clone, path);
        WriteThumbnail(clone, Path.ChangeExtension(path, ".png"));
        File.WriteAllText(Path.ChangeExtension(path, ".json"),
            System.Text.Json.JsonSerializer.Serialize(new Note
            {
                ImportedFrom = importedFrom,
                Description = description,
                Added = DateTime.Now
            }));
        // The entry is read back from disk, so Modified and the note match what was actually
        // written. The match ignores case, as List does.
        return List(category).First(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds <c>.pub</c> designs to the library, the way the standard
    /// Office templates are — needs <c>reader-pub</c>. Returns the imported
    /// entries and <c>(file, message)</c> pairs that failed.</summary>
    public (List<TemplateEntry> Imported, List<(string File, string Error)> Failed) Import(
        IEnumerable<string> files, string? category)
    {
        var ok = new List<TemplateEntry>();
        var bad = new List<(string, string)>();
        foreach (var file in files)
        {
            try
            {
                var doc = EditorDocument.Open(file);
                var baseName = Path.GetFileNameWithoutExtension(file);
                var name = baseName; var n = 2;
                var cat = Safe(string.IsNullOrWhiteSpace(category) ? DefaultCategory : category);
                // The collision test uses Safe(name) because Save stores the name after passing it
                // through Safe. Comparing the raw name would miss clashes such as "a/b" against an
                // existing "a-b". The counter goes through " (2)", " (3)" and so on until the name
                // is free.
                while (List(cat).Any(x => string.Equals(x.Name, Safe(name), StringComparison.OrdinalIgnoreCase)))
                    name = $"{baseName} ({n++})";
                // This passes the raw category, which may be null or blank; Save falls back to
                // DefaultCategory itself. A name with no free slot is never reached, because the
                // loop above always ends on an unused suffix.
                ok.Add(Save(doc.Doc, name, category!, importedFrom: file));
            }
            catch (Exception e) { bad.Add((file, e.Message)); }
        }
        return (ok, bad);
    }

    // ---- The standard Office templates (Publisher's own folders) ----

    /// <summary>Publisher templates (<c>.pub</c>) and <c>.lish</c> files in a
    /// folder and its subfolders, sorted.</summary>
    public static List<string> TemplateFilesIn(string folder)
        => !Directory.Exists(folder) ? new List<string>()
            : Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".lish", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f).ToList();

    /// <summary>The first of the <see cref="PublisherTemplateFolders"/>, or
    /// <c>null</c> if none holds templates.</summary>
    public static string? PublisherTemplateFolder()
        => PublisherTemplateFolders().FirstOrDefault();

    /// <summary>All the folders Publisher itself looks for templates in (the
    /// user's <c>Custom Office Templates</c>, the roaming<c> Templates </c>
    /// folder, the root of any Office installation), the ones that currently
    /// hold any.</summary>
    public static List<string> PublisherTemplateFolders()
    {
        var found = new List<string>();
        // Outside Windows no folders are searched, and the result is an empty list.
        if (!OperatingSystem.IsWindows()) return found;
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Custom Office Templates"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Templates")
        };
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var v in new[] { "root", "Office16", "Office15", "Office14", "Office12" })
                candidates.Add(Path.Combine(pf, "Microsoft Office", v, "Templates"));
        foreach (var c in candidates)
            if (Directory.Exists(c) && TemplateFilesIn(c).Count > 0 && !found.Contains(c))
                found.Add(c);
        return found;
    }

    /// <summary>New document pre-filled with the template: design, background,
    /// options and marked image/text areas.</summary>
    public static EditorDocument NewFrom(TemplateEntry t)
    {
        var doc = NativeFile.Load(t.Path);
        // The new document gets a fresh identity, so saving it does not point back at the template
        // file.
        doc.Source = new SourceInfo { FileName = "Untitled", Reader = "editor" };
        return EditorDocument.FromDocument(doc, unsaved: false);
    }

    /// <summary>Renames an existing template (the file names follow). New
    /// name checked against the existing ones in the same category.</summary>
    public void Rename(TemplateEntry t, string newName)
    {
        newName = Safe(newName);
        if (newName == t.Name) return;
        var dir = Path.GetDirectoryName(t.Path)!;
        var caseOnly = string.Equals(newName, t.Name, StringComparison.OrdinalIgnoreCase);
        // Only a different name can collide here. A case-only rename would match the template
        // itself, so this check skips that case.
        if (!caseOnly && List().Any(x => string.Equals(x.Category, t.Category, StringComparison.OrdinalIgnoreCase) &&
                                         string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
            throw new IOException($"There is already a template called \"{newName}\" in {t.Category}.");
        foreach (var ext in new[] { ".lish", ".png", ".json" })
        {
            var old = Path.Combine(dir, t.Name + ext);
            if (!File.Exists(old)) continue;
            var nu = Path.Combine(dir, newName + ext);
            // A rename that only changes case goes through a temporary name first, because on a
            // case-insensitive file system a direct move onto the "same" name may not change the
            // case.
            if (caseOnly) { var temp = old + ".renaming"; File.Move(old, temp); File.Move(temp, nu); }
            else File.Move(old, nu);
        }
    }

    /// <summary>Files an existing template under a different category
    /// (creating the folder if necessary) and tidies up an emptied folder.</summary>
    public void Move(TemplateEntry t, string category)
    {
        category = Safe(string.IsNullOrWhiteSpace(category) ? DefaultCategory : category);
        if (category.Equals(t.Category, StringComparison.OrdinalIgnoreCase)) return;
        var dir = Path.Combine(Root, category);
        if (List(category).Any(x => string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase)))
            throw new IOException($"There is already a template called \"{t.Name}\" in {category}.");
        Directory.CreateDirectory(dir);
        foreach (var ext in new[] { ".lish", ".png", ".json" })
        {
            var old = Path.ChangeExtension(t.Path, ext);
            // Files that are missing are skipped, so a template without a thumbnail or note still
            // moves.
            if (File.Exists(old)) File.Move(old, Path.Combine(dir, t.Name + ext));
        }
        // An emptied category folder is pointless - but only delete if empty.
        var oldDir = Path.GetDirectoryName(t.Path)!;
        // Only an empty folder is removed, so any other files left in it keep the folder alive.
        if (Directory.Exists(oldDir) && !Directory.EnumerateFileSystemEntries(oldDir).Any()) Directory.Delete(oldDir);
    }

    public void Delete(TemplateEntry t)
    {
        foreach (var ext in new[] { ".lish", ".png", ".json" })
        {
            var p = Path.ChangeExtension(t.Path, ext);
            if (File.Exists(p)) File.Delete(p);
        }
        var dir = Path.GetDirectoryName(t.Path)!;
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }

    // ---- Thumbnail (render the first page as PNG) ----

    private static void WriteThumbnail(PubDocument doc, string path)
    {
        try
        {
            // A second copy, because Normalize changes the document it is given and the stored
            // clone must stay as it was saved.
            var clone = PubIrJson.Deserialize(PubIrJson.Serialize(doc));
            Normalizer.Normalize(clone);
            if (clone.Pages.Count == 0) return;
            var page = clone.Pages[0];
            // Takes page.Width as EMUs, 12700 per point, so the width in inches is Width / 914400;
            // 15840 / points equals 220 / inches, which gives about 220 px wide. Example: a US
            // Letter page at 8.5 in is 7772400 EMUs, which gives 25 dpi and 212 px. The clamp
            // keeps very small or very large pages between 16 and 150 dpi.
            var dpi = (int)Math.Clamp(15840 / Units.EmuToPt(page.Width), 16, 150); // ~220px wide
            using var bmp = PngWriter.RenderPage(clone, 0, dpi);
            using var img = SKImage.FromBitmap(bmp);
            using var data = img.Encode(SKEncodedImageFormat.Png, 85);
            using var fs = File.Create(path);
            data.SaveTo(fs);
        }
        catch (Exception) { /* a missing thumbnail is cosmetic */ }
    }

    private sealed class Note
    {
        public string? ImportedFrom { get; set; }
        public string? Description { get; set; }
        public DateTime Added { get; set; }
    }
}
