global using Licensing = Drasalix.Core.Licensing.AccessGate;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Drasalix.Core.Licensing;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>What About ▸ Licence says about this computer.</summary>
public enum LicenceStatus { NotActivated, Activated, TrialActive, TrialOver }

/// <param name="Until">End of this computer's activation (the seat lease), when it has one.</param>
/// <param name="IsLicensed">A licence is stored, but it does not hold on this computer now.</param>
public sealed record LicenceState(LicenceStatus Status, DateTime? Until, bool IsLicensed, int TrialDaysLeft, Access Access);

/// <summary>The program's side of the licence gate: where it keeps its state, and the trial's places.</summary>
public static class LicensingApp
{
    /// <summary>Licensing data lives in the app's data folder.</summary>
    [ModuleInitializer]
    internal static void UseAppData() => AccessGate.RootProvider = () => AppData.Root;

    extension(AccessGate)
    {
        public static AdmitResult Admit(EditorDocument doc) => Admit(doc, doc.DocumentId);

        /// <summary>
        /// Gives the publication one of the trial's places (or confirms the one it holds). Refused
        /// while access is locked, and by the trial keystore once the places are taken.
        /// </summary>
        public static AdmitResult Admit(EditorDocument doc, string id) =>
            AccessGate.Current().Kind == AccessKind.Locked ? AdmitResult.TrialOver : AccessGate.Trial.Admit(id, doc.Path);
    }
}

public sealed partial class MainWindow
{
    // The controls of About ▸ Licence that WhereAmI refreshes.
    TextBlock status = null!;
    StackPanel files = null!;
    Button buy = null!, enter = null!, move = null!;

    LicenceState LicenceNow()
    {
        var a = Licensing.Current();
        var claims = a.Licence.Claims;
        DateTime? until = DateTime.TryParse(claims?.Lease, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lease) ? lease : null;
        var state = a.Kind switch
        {
            AccessKind.Licensed => LicenceStatus.Activated,
            AccessKind.Trial => LicenceStatus.TrialActive,
            _ => Licensing.Trial.Status().Expired ? LicenceStatus.TrialOver : LicenceStatus.NotActivated,
        };
        return new LicenceState(state, until, claims != null && a.Kind != AccessKind.Licensed, a.DaysLeft, a);
    }

    /// <summary>A licence is stored but does not hold here: what it says, and what to do.</summary>
    static string PendingText(LicenceState licence) =>
        licence.Access.Licence.Message + " Enter your licence code again to activate this computer.";

    /// <summary>What the gate says when no trial is running.</summary>
    static string TrialText() =>
        Licensing.Enforced ? Licensing.Current().Message : "Development build: the licence is not checked.";

    /// <summary>One row for each publication holding a trial place.</summary>
    static void TrialFileRows(StackPanel rows)
    {
        var list = Licensing.Trial.Files();
        rows.Children.Add(new TextBlock { Text = $"Files in this trial: {list.Count} of 10.", FontWeight = FontWeight.SemiBold });
        foreach (var e in list)
            rows.Children.Add(new TextBlock
            {
                Text = "•  " + (e.Paths.Count > 0 ? System.IO.Path.GetFileName(e.Paths[^1]) : "Unsaved new publication"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
    }
}
