using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>
/// What the license server said about one activation code. An answer, not an
/// exception: every failure mode the caller has to phrase for a person
/// (network down, code unknown, used up, revoked) is a status here.
/// </summary>
/// <param name="Reached">False when no server answered at all.</param>
/// <param name="Http">The HTTP status code. 0 for transport failures and mocks.</param>
/// <param name="Status">"ok", or one of StatusCodes' values. Never null.</param>
/// <param name="Token">The signed license, for "ok". This is what the caller persists.</param>
/// <param name="Expires">yyyy-MM-dd, for the server's on_invalid_key=continue behavior.</param>
/// <param name="Name">Echo of the redeemed code's name.</param>
/// <param name="Plan">Echo of the code's kind ("promo", and by pattern "trial", "subscription").</param>
/// <param name="First">The code's first-use time, for trial codes. The client clock anchors here.</param>
/// <param name="EmailHint">The redeemer's email as the server stored it, possibly partially masked (" ****@example.com"). Display only.</param>
/// <param name="Raw">The server's JSON, for anything this wrapper did not model.</param>
public sealed record ServerReply(
    bool Reached,
    int Http,
    string Status,
    string? Token = null,
    string? Expires = null,
    string? Name = null,
    string? Plan = null,
    string? First = null,
    string? EmailHint = null,
    JsonElement? Raw = null
)
{
    /// <summary>The server could not be reached at all.</summary>
    public static ServerReply Unreachable { get; } = new(false, 0, "unreachable");

    /// <summary>True only for a reached server that activated the code.</summary>
    public bool Ok => Reached && Status == "ok";
}
