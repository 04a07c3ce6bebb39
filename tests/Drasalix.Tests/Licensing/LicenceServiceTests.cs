/*
 * Runs the licence client in LicenseSync and AccessGate against a LicenseServer built on a
 * LicenceService that refuses every request. It checks that activation leaves no licence, the
 * trial never starts, no proof token exists, refund quotes are refused and unsigned update notices
 * are rejected. The constructor points AccessGate at a fresh temporary root and at that server.
 * Dispose restores the saved server and root provider and deletes the folder. The AccessGate
 * collection stops xUnit from running these tests in parallel with others that change the same
 * static state.
 */
using System.Text;
using Drasalix.Core.Licensing;
using Drasalix.Stubs;
using Xunit;

namespace Drasalix.Tests.Licensing;

/// <summary>The program's licence client against the stand-in service, which refuses everything.</summary>
[Collection("AccessGate")]
public class LicenceServiceTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so these fields hold AccessGate's
    /// previous server and root provider for Dispose to put back.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("drasalix-sync").FullName;
    readonly LicenseServer _server = AccessGate.Server;
    readonly Func<string>? _provider = AccessGate.RootProvider;

    public LicenceServiceTests()
    {
        AccessGate.RootProvider = () => _root;
        AccessGate.Server = new LicenseServer(new LicenceService(), "http://licence.test/v1");
    }

    public void Dispose()
    {
        AccessGate.Server = _server;
        AccessGate.RootProvider = _provider;
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task ActivationIsRefusedAndNoLicenceIsKept()
    {
        var outcome = await LicenseSync.ActivateAsync("pl-aaaaa-bbbbb-ccccc-ddddd");
        Assert.False(outcome.Ok);
        Assert.Equal("refused", outcome.Status);
        // After a refused activation, no licence file is found under the temporary root.
        Assert.Equal(LicenseStatus.Missing, AccessGate.Check().Status);
    }

    [Fact]
    public async Task TheTrialStaysUnstarted()
    {
        await LicenseSync.EnsureAnchorAsync();
        Assert.Null(AccessGate.Anchor.FirstStart(AccessGate.Machine));
        // Without a started trial, there is no proof token to send.
        Assert.Null(LicenseSync.ProofToken());
    }

    [Fact]
    public async Task TheRefundQuoteIsRefused()
    {
        var (outcome, quote) = await LicenseSync.RefundQuoteAsync("PL-AAAAA-BBBBB-CCCCC-DDDDD");
        Assert.False(outcome.Ok);
        Assert.Null(quote);
    }

    [Fact]
    public async Task NoUpdateNoticeIsAcceptedUnsigned()
    {
        Assert.Null(await AccessGate.Server.Latest());
        // Encodes in base64url without padding, the form the notice is built from.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = Encoding.UTF8.GetBytes("{\"p\":\"version\",\"product\":\"drasalix\",\"latest\":\"99.0.0\",\"url\":\"https://downloads.drasalix.example/x\"}");
        // The notice joins the prefix, the payload and a 64-byte signature part with a dot. A
        // signature that was never made by signing is rejected, and Read returns null.
        Assert.Null(UpdateNotice.Read(UpdateNotice.Prefix + B64(payload) + "." + B64(new byte[64])));
    }
}
