namespace Drasalix.App;

/// <summary>One topic of the guide: the area it belongs to, its title, words that find it, and
/// its lines ("1." steps, "* " notes, "! " warnings, plain paragraphs).</summary>
public sealed record HelpTopic(string Section, string Title, string Keywords, params string[] Body);
