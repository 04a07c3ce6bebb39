namespace Drasalix.App;

/// <summary>A failure of the update check, with a message meant for the user.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>
    /// The message is shown to the user as it stands.
    /// </summary>
    public UpdateException(string message) : base(message)
    {
    }
}
