namespace Drasalix.App;

/// <summary>One unsaved-work copy that was not shut down cleanly.</summary>
public sealed record RecoveryCopy(string File, string Name, DateTime SavedAt);
