using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Drasalix.Core.Licensing;

/// <summary>
/// The program's conversations with the licence service, over <see cref="AccessGate.Server"/>,
/// and what they change in the <see cref="AccessGate.Store"/> and the trial anchor. A signed
/// licence or anchor from the service is kept only when it verifies here.
/// </summary>
public static class LicenseSync
{
    /// <summary>What a call came to, in words for the user.</summary>
    /// <param name="Status">The service's status ("ok", "sent", "in_use", …; "unreachable").</param>
    public sealed record Outcome(bool Ok, string Status, string Message);

    /// <summary>The figures of a refund, in cents.</summary>
    public sealed record RefundQuote(long Paid, long Price, long Tax, long Fee, long TaxKept, long Refund,
        DateTime Deadline, int DaysLeft, string Currency)
    {
        /// <summary>An amount as it is shown: 6603 → "66.03 USD".</summary>
        public string Pay(long cents) =>
            (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + Currency.ToUpperInvariant();
    }

    static readonly Regex CodeShape = new(@"^[A-Z]{2}(-[A-Z0-9]{5}){4}$");

    /// <summary>Whether the text is shaped like a licence code (PL-XXXXX-XXXXX-XXXXX-XXXXX), not a key.</summary>
    public static bool LooksLikeCode(string typed) => CodeShape.IsMatch(Code(typed));

    static string Code(string typed) => typed.Trim().ToUpperInvariant();

    /// <summary>At start: renews a stored licence with the service, or registers the trial's first start.</summary>
    public static async Task StartupAsync()
    {
        var key = AccessGate.Store.ReadKey();
        if (key.Length == 0)
        {
            await EnsureAnchorAsync();
            return;
        }
        var reply = await AccessGate.Server.Checkin(key, AccessGate.Machine);
        if (reply.Ok) Adopt(reply.Token);
    }

    /// <summary>Asks the service for the trial's signed first start and keeps it, unless one is already kept.</summary>
    public static async Task EnsureAnchorAsync()
    {
        var machine = AccessGate.Machine;
        var anchor = AccessGate.Anchor;
        if (anchor.FirstStart(machine) != null) return;
        var reply = await AccessGate.Server.Trial(machine);
        if (reply.Ok && reply.Token is { } token && TrialAnchor.Read(token, machine) != null)
            anchor.Save(token);
    }

    /// <summary>Redeems a code for a signed licence for this machine.</summary>
    public static async Task<Outcome> ActivateAsync(string code) =>
        Settle(await AccessGate.Server.Activate(Code(code), AccessGate.Machine));

    /// <summary>Asks the service to email a code for moving the licence to this machine.</summary>
    public static async Task<Outcome> TakeoverStartAsync(string code) =>
        Said(await AccessGate.Server.TakeoverStart(Code(code), AccessGate.Machine));

    /// <summary>Moves the licence here with the emailed code.</summary>
    public static async Task<Outcome> TakeoverConfirmAsync(string code, string otp) =>
        Settle(await AccessGate.Server.TakeoverConfirm(Code(code), AccessGate.Machine, otp.Trim()));

    /// <summary>Gives the seat back and removes the licence from this machine.</summary>
    public static async Task<(bool ok, string reason)> DeactivateAsync()
    {
        var key = AccessGate.Store.ReadKey();
        if (key.Length == 0) return (false, "There is no licence on this computer to deactivate.");
        var reply = await AccessGate.Server.Deactivate(key, AccessGate.Machine);
        if (!reply.Ok) return (false, Said(reply).Message);
        AccessGate.Store.Remove("The licence was deactivated on this computer.");
        return (true, "The licence was removed from this computer. You can now enter its code on another computer.");
    }

    /// <summary>What proves to the update server that this install introduced itself: its licence, else its trial anchor.</summary>
    public static string? ProofToken()
    {
        var key = AccessGate.Store.ReadKey();
        return key.Length > 0 ? key : AccessGate.Anchor.Token();
    }

    public static async Task<(Outcome, RefundQuote?)> RefundQuoteAsync(string code) =>
        Quote(await AccessGate.Server.RefundQuote(Code(code)));

    public static async Task<Outcome> RefundStartAsync(string code) =>
        Said(await AccessGate.Server.RefundStart(Code(code)));

    public static async Task<(Outcome, RefundQuote?)> RefundConfirmAsync(string code, string otp) =>
        Quote(await AccessGate.Server.RefundConfirm(Code(code), otp.Trim()));

    /// <summary>A reply that should carry a signed licence: kept only when it verifies for this machine.</summary>
    static Outcome Settle(ServerReply reply)
    {
        if (!reply.Ok) return Said(reply);
        var check = Adopt(reply.Token);
        return check.Valid
            ? new Outcome(true, reply.Status, check.Message)
            : new Outcome(false, "invalid", "The licence from the licence server could not be checked: " + check.Message);
    }

    static LicenseCheck Adopt(string? token)
    {
        var now = DateTime.Now;
        var check = LicenseKey.Verify(token, AccessGate.Machine, now);
        if (check.Valid)
        {
            AccessGate.Store.SaveKey(token!);
            AccessGate.Store.Touch(AccessGate.Machine, now);
        }
        return check;
    }

    static (Outcome, RefundQuote?) Quote(ServerReply reply)
    {
        var outcome = Said(reply);
        if (!reply.Ok || reply.Raw is not { } raw) return (outcome, null);
        long Cents(string name) => raw.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
        var deadline = raw.TryGetProperty("deadline", out var d) && d.ValueKind == JsonValueKind.String
            && DateTime.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dl) ? dl : DateTime.MinValue;
        var currency = raw.TryGetProperty("currency", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "usd";
        return (outcome, new RefundQuote(Cents("paid"), Cents("price"), Cents("tax"), Cents("fee"), Cents("taxKept"),
            Cents("refund"), deadline, (int)Cents("daysLeft"), currency));
    }

    /// <summary>The reply in words. "sent" (a code was emailed) counts as a success.</summary>
    static Outcome Said(ServerReply reply)
    {
        var ok = reply.Reached && reply.Status is "ok" or "sent";
        var message = reply.Status switch
        {
            "ok" => "",
            "sent" => "A confirmation code was emailed to " + (reply.EmailHint is { Length: > 0 } h ? h.Trim() : "the address you bought with") + ".",
            "unreachable" => "DrasaLix could not reach the licence server. Check your internet connection and try again.",
            "in_use" => "This licence is active on another computer.",
            "rate_limited" => "Too many attempts from this network. Try again in an hour.",
            _ => $"The licence server did not accept this ({reply.Status}).",
        };
        return new Outcome(ok, reply.Status, message);
    }
}
