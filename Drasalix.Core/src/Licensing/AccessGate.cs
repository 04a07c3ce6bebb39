using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>
/// One place decides whether the app may run, so no phrasing, key source, or
/// storage path is copied between call sites and can drift apart.
///
/// Precedence is integrity, then license, then trial. When anchor enforcement
/// is on, the trial also ends once the recorded first start is older than the
/// trial period.
/// </summary>
public static class AccessGate
{
    internal const int TrialDays = 9;
    internal const int TrialFiles = 10;

    /// <summary>Set to false to waive enforcement; enforced when unset.</summary>
    public static bool? EnforceOverride { get; set; }

    /// <summary>Whether the gate enforces its answer.</summary>
    public static bool Enforced => EnforceOverride ?? true;

    /// <summary>Supplies where this platform keeps licensing state.</summary>
    public static System.Func<string>? RootProvider { get; set; }

    /// <summary>Where this platform keeps licensing state. Empty when no provider is set.</summary>
    public static string Root => RootProvider?.Invoke() ?? "";

    /// <summary>This machine's identifier.</summary>
    public static string Machine => field ??= MachineId.Code();

    /// <summary>The licensing files for this install.</summary>
    public static LicenseStore Store => new(Root);

    private static TrialStore? trial;
    private static string? trialRoot;

    /// <summary>The trial keystore for this install (process-shared).</summary>
    public static TrialStore Trial
    {
        get
        {
            // Rebuilt when Root changes, so a provider that switches roots never keeps writing
            // trial state into the previous root's files.
            if (trial == null || trialRoot != Root)
            {
                trial = new TrialStore(TrialLocations(), Machine);
                trialRoot = Root;
            }
            return trial;
        }
    }

    /// <summary>
    /// The trial state is kept in several places, so that one of them going missing can be noticed.
    /// The first entry always sits under Root. The others depend on the OS and live outside it.
    /// </summary>
    static System.Collections.Generic.List<ITrialLocation> TrialLocations()
    {
        var root = Root;
        var locations = new System.Collections.Generic.List<ITrialLocation>
        {
            new FileTrialLocation(System.IO.Path.Combine(root, "my.gi3.bin"))
        };

        if (System.OperatingSystem.IsWindows())
        {
            locations.Add(new RegistryTrialLocation("HKCU\\Software\\Drasalix\\TrialState", "Data"));
            locations.Add(new FileTrialLocation(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "Drasalix", "trial.gi3.bin")));
        }
        else if (System.OperatingSystem.IsMacOS())
        {
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            locations.Add(new FileTrialLocation(System.IO.Path.Combine(home, "Library/Preferences/com.soltator.drasalix.trial.plist")));
            locations.Add(new FileTrialLocation("/Library/Application Support/Drasalix/trial.gi3.bin"));
        }
        else
        {
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            locations.Add(new FileTrialLocation(System.IO.Path.Combine(home, ".config/drasalix/trial.gi3.bin")));
            locations.Add(new FileTrialLocation("/etc/drasalix/trial.gi3.bin"));
        }
        return locations;
    }

    /// <summary>License server used for activation and re-issue. Override to point elsewhere.</summary>
    public static LicenseServer Server { get; set; } = new(null, Proxy());

    static string? Proxy() => null;

    /// <summary>Override to force or waive anchor enforcement regardless of release.</summary>
    public static bool? AnchorOverride { get; set; }

    /// <summary>Whether the anchor must be confirmed before trial work starts on this install.</summary>
    /// <remarks>
    /// Off whenever the gate is not enforced; otherwise on unless overridden.
    /// </remarks>
    public static bool AnchorRequired => Enforced && (AnchorOverride ?? true);

    /// <summary>The shared first-start anchor for this install.</summary>
    public static TrialAnchor Anchor => new(Root);

    /// <summary>Checks the stored license against this machine, now.</summary>
    public static LicenseCheck Check() => Store.Check(Machine, DateTime.Now);

    /// <summary>The one answer: whether the app may run, and what to tell the user.</summary>
    public static Access Current()
    {
        // Local time for the license check. The anchor comparison below uses UtcNow, because the
        // anchor's first start is compared in UTC.
        var now = DateTime.Now;

        // Integrity comes first. A modified install is locked even if it holds a valid license,
        // and the answer reports Tampered.
        if (Enforced && Integrity.Required)
        {
            var integrity = Integrity.Check();
            if (integrity != null && !integrity.Ok)
                return new Access(AccessKind.Locked, integrity.Message, 0,
                    new LicenseCheck(LicenseStatus.Missing, null, integrity.Message), true);
        }

        // With no Root, the store and trial paths would resolve relative to the working directory,
        // so an enforced gate refuses instead.
        if (Enforced && Root.Length == 0)
            return new Access(AccessKind.Locked, "No place to keep licensing data was configured.", 0,
                new LicenseCheck(LicenseStatus.Missing, null, ""), false);

        var license = Store.Check(Machine, now);
        var notice = Store.Notice;

        if (license.Valid)
            return new Access(AccessKind.Licensed, license.Message, license.DaysLeft(now), license, false);

        // An expired lease locks outright. It never falls back to the trial, so a licensed machine
        // cannot switch to trial use by letting its lease lapse.
        if (license.Status == LicenseStatus.LeaseExpired)
            return new Access(AccessKind.Locked, license.Message, 0, license, false);

        // An expired license with readable claims also locks without a trial. Only when there are
        // no claims (no license, or an unreadable one) does the code go on to the trial.
        if (license.Status == LicenseStatus.Expired && license.Claims != null)
            return new Access(AccessKind.Locked, license.Message + " Please renew your license to continue.", 0, license, false);

        var status = Trial.Status();
        if (status.Tampered)
            return new Access(AccessKind.Locked, "The trial data on this computer is damaged.", 0, license, false);

        if (status.Expired)
            return new Access(AccessKind.Locked, TrialOverMessage(), 0, license, false);

        var daysLeft = status.DaysLeft;
        if (AnchorRequired)
        {
            // The first start is recorded separately from the trial keystore. Without it the trial
            // cannot be timed, so the answer is Locked with NeedsFirstStart set.
            var first = Anchor.FirstStart(Machine);
            if (first is null)
                return new Access(AccessKind.Locked, "The trial could not be started yet. Please connect to the internet and try again.",
                    0, license, false, true);

            var end = first.Value.AddDays(TrialDays);
            if (DateTime.UtcNow >= end)
                return new Access(AccessKind.Locked, TrialOverMessage(), 0, license, false);

            // Takes the smaller of the keystore's and the anchor's remaining days. The anchor
            // value is rounded up and is at least 1. Example: 2.3 days to the end gives 3, and 0.1
            // days gives 1, because the day of expiry still counts as one left.
            daysLeft = Math.Min(daysLeft, Math.Max(1, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays)));
        }

        var plural = daysLeft == 1 ? "" : "s";
        var prefix = notice != null && notice.Length > 0 ? notice + " " : "";
        return new Access(AccessKind.Trial,
            prefix + $"Trial: {daysLeft} day{plural} left, {status.FilesUsed} of {TrialFiles} files used.",
            daysLeft, license, false);
    }

    static string TrialOverMessage() =>
        $"The {TrialDays}-day trial has ended. Enter a license code to keep using the app.";

    /// <summary>
    /// Cache expiry for Require, process-wide and not synchronized. Only a passing answer sets it,
    /// so a refusal is rechecked on every call.
    /// </summary>
    private static DateTime nextRequire;

    /// <summary>Throws when the gate refuses; a passing answer is trusted for thirty seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Require()
    {
        if (!Enforced) return;
        if (DateTime.UtcNow < nextRequire) return;

        // Current does the full check, including hashing every file on the first call. That cost
        // is why passes are cached for thirty seconds.
        var access = Current();
        if (access.Kind == AccessKind.Locked)
            throw new LicenseRequiredException(access.Message);

        nextRequire = DateTime.UtcNow.AddSeconds(30);
    }
}
