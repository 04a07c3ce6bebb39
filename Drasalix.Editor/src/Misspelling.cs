namespace Drasalix.Editor;

/// <summary>A misspelt word located within a story string.</summary>
public readonly record struct Misspelling(int Start, int Length, string Word);
