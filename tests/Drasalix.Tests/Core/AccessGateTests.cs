/*
 * Checks the licence gate and its trial store against a temporary root directory made for each
 * test. AccessGateTests points the gate's RootProvider at that directory. In Dispose it restores
 * the EnforceOverride and RootProvider values read when the instance was built, then deletes the
 * directory. Because those settings are process-wide, the collection turns off parallel runs.
 * TrialStoreTests builds stores directly over two file copies and checks the ten-file limit,
 * recovery from a deleted copy and the nine-day expiry.
 */
using System.Text;
using Drasalix.Core.Licensing;
using Xunit;

namespace Drasalix.Tests.Core;

/// <summary>These tests switch the gate's process-wide settings, so they run alone.</summary>
[CollectionDefinition("AccessGate", DisableParallelization = true)]
public class AccessGateCollection { }

[Collection("AccessGate")]
public class AccessGateTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("drasalix-gate").FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so these capture the settings as they
    /// were before the constructor replaces the provider.
    /// </summary>
    readonly bool? _enforce = AccessGate.EnforceOverride;
    readonly Func<string>? _provider = AccessGate.RootProvider;

    public AccessGateTests() => AccessGate.RootProvider = () => _root;

    public void Dispose()
    {
        AccessGate.EnforceOverride = _enforce;
        AccessGate.RootProvider = _provider;
        Directory.Delete(_root, true);
    }

    [Fact]
    public void AnUnsignedBuildIsReportedDamaged()
    {
        // With no override the gate decides for itself; in this test build it reports Locked and
        // Damaged, and Require throws.
        AccessGate.EnforceOverride = null;
        var a = AccessGate.Current();
        Assert.Equal(AccessKind.Locked, a.Kind);
        Assert.True(a.Damaged);
        Assert.Throws<LicenseRequiredException>(AccessGate.Require);
    }

    [Fact]
    public void AnUnverifiableLicenceFallsThroughToTheTrial()
    {
        // Well formed, but no trusted key signed it (none is trusted).
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The payload names the product and this machine's normalised id, so the failure the test
        // expects is BadSignature.
        var payload = $"{{\"product\":\"drasalix\",\"machine\":\"{LicenseKey.Normalize(AccessGate.Machine)}\"}}";
        // The key is the prefix, the base64url payload, a dot and a 64-byte signature part; an
        // invalid licence still leaves the trial usable.
        AccessGate.Store.SaveKey(LicenseKey.Prefix + B64(Encoding.UTF8.GetBytes(payload)) + "." + B64(new byte[64]));
        AccessGate.EnforceOverride = false;
        var a = AccessGate.Current();
        Assert.Equal(LicenseStatus.BadSignature, a.Licence.Status);
        Assert.Equal(AccessKind.Trial, a.Kind);
        Assert.Contains("of 10 files used", a.Message);
    }

    [Fact]
    public void DamagedTrialDataLocks()
    {
        // A trial copy that does not read as sealed data locks the gate outright and does not
        // reset the trial.
        File.WriteAllText(Path.Combine(_root, "my.gi3.bin"), "not a sealed copy");
        AccessGate.EnforceOverride = false;
        var a = AccessGate.Current();
        Assert.Equal(AccessKind.Locked, a.Kind);
        Assert.Contains("damaged", a.Message);
    }
}

public class TrialStoreTests
{
    readonly string _dir = Directory.CreateTempSubdirectory("drasalix-trial").FullName;

    TrialStore Store() => new([new FileTrialLocation(Path.Combine(_dir, "a.bin")), new FileTrialLocation(Path.Combine(_dir, "b", "c.bin"))], "ABCDE-FGHJK-LMNPQ-RSTUV");

    [Fact]
    public void TenDistinctPublicationsHoldPlacesAndTheEleventhIsRefused()
    {
        var trial = Store();
        // Ten different ids fill every place.
        for (var i = 0; i < 10; i++) Assert.Equal(AdmitResult.Ok, trial.Admit("doc" + i, $"/p/{i}.pub"));
        // An id that already holds a place is admitted even when the store is full, and its new
        // path is appended to that entry.
        Assert.Equal(AdmitResult.Ok, trial.Admit("doc3", "/p/renamed.pub"));
        Assert.Equal(AdmitResult.Full, trial.Admit("doc10", null));
        Assert.Equal(10, trial.Status().FilesUsed);
        Assert.Equal(["/p/3.pub", "/p/renamed.pub"], trial.Files()[3].Paths);
    }

    [Fact]
    public void DeletingOneCopyDoesNotResetTheTrial()
    {
        // A fresh store over the same locations still finds the entry through the surviving copy,
        // and writes the deleted copy back.
        Store().Admit("doc", null);
        File.Delete(Path.Combine(_dir, "a.bin"));
        Assert.True(Store().Holds("doc"));
        Assert.True(File.Exists(Path.Combine(_dir, "a.bin")));
    }

    [Fact]
    public void TheTrialEndsNineDaysAfterTheFirstPlace()
    {
        var trial = Store();
        var start = DateTime.UtcNow.AddDays(-9);
        trial.Admit("doc", null, start);
        // One day after the start, 9 − 1 = 8 days remain.
        Assert.Equal(8, trial.Status(start.AddDays(1)).DaysLeft);
        var over = trial.Status();
        Assert.True(over.Expired);
        Assert.Equal(0, over.DaysLeft);
        // Once the trial has expired, even an id that already holds a place is refused.
        Assert.Equal(AdmitResult.TrialOver, trial.Admit("doc", null));
    }
}
