using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Drasalix.Core.Licensing;

namespace Drasalix.App;

// DrasaLix looks for its own updates (6.26.c). An update is offered when an
// announcement carries a version above this app's own.
//
//   1. Ask the update server for an address for the new disc image. The ask
//      carries this device's proof token, so only a subscriber whose standing
//      checks out is handed an address
//   2. Download the ZIP, showing progress, and check that its size and
//      fingerprint match the ones the announcement carries
//   3. Unzip, and check that what came out is really an edition of DrasaLix
//      signed by the same key this copy trusts, and that its announced
//      version matches the announcement
//   4. Hand the staged copy to the platform's updater: on MacOS a tiny script
//      that waits for DrasaLix to quit, swaps the .app over the one we are
//      running from and reopens it; on windows a setup that upgrades the
//      installed copy
//   Nothing is replaced before the running app has fully quit, and a failed
//   or incomplete download is thrown away and downloaded again from the start.
public sealed class Updater(
    HttpMessageHandler? handler = null,
    IReadOnlyList<string>? trustedKeys = null,
    string? allowedHost = null)
{
    // Which disc image this computer wants.
    public static string? PlatformId =>
        OperatingSystem.IsMacOS()
            ? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64": null)
            : OperatingSystem.IsWindows()
              ? RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64"
              : null;

    /// <summary>
    /// Null when this platform has no id or the announcement lists no package for it, for example
    /// on an Intel Mac.
    /// </summary>
    public static UpdatePackage? PackageFor(UpdateNotice n) =>
        PlatformId is { } p && n.Packages?.TryGetValue(p, out var pkg) == true ? pkg : null;

    // DrasaLix can update itself only on a supported computer where it was
    // installed the ordinary way.
    public static bool CanInstallItself =>
        PlatformId != null && (OperatingSystem.IsWindows()? Uninstaller.Target() != null: Uninstaller.BundleOf(AppContext.BaseDirectory) != null);

    /// <summary>
    /// Script, backup and every version's download all live under this one folder.
    /// </summary>
    public static string UpdatesFolder => Path.Combine(AppData.Root, "Updates");

    // Get rid of whatever earlier updates left behind: every update folder
    // for a version no newer than the one running now.
    public static void CleanUp(string runningVersion)
    {
        try
        {
            // An unparsable running version leaves every folder in place rather than guessing
            // which are old.
            if (!Directory.Exists(UpdatesFolder) ||
                !Version.TryParse(runningVersion, out var running))
                return;
            foreach (var dir in Directory.GetDirectories(UpdatesFolder))
            {
                // Only folders named after a version ...
                if (Version.TryParse(Path.GetFileName(dir), out var made) &&
                    made <= running)
                {
                    // Recursive, so a staged app inside the folder goes with it.
                    Directory.Delete(dir, true);
                }
            }
        }
        catch
        {
            // Cleanup never stops anything.
        }
    }

    // Fetch the update the announcement describes: this computer's own disc image,
    // checked against the announced size and fingerprint. Anything that doesn't
    // complete or match is thrown away, so the next attempt starts from the
    // beginning, never a mixed-up app. Returns the downloaded file's path.
    public async Task<string> DownloadAsync(UpdateNotice notice, UpdatePackage package,
                                             IProgress<(long done, long total)>? progress,
                                             CancellationToken ct)
    {
        // Where the file comes from is the server's decision.
        var proof = LicenseSync.ProofToken() ?? throw new UpdateException(
            "DrasaLix has not been able to introduce itself to the update server yet. " +
            "Connect to the internet, restart DrasaLix and try again.");
        // The proof token, machine and package file name are sent; the returned address is checked
        // below before use.
        var reply = await AccessGate.Server.UpdateUrl(proof, AccessGate.Machine, package.File);
        if (!reply.Reached)
            throw new UpdateException(
                "DrasaLix could not reach the update server. Check your internet connection and try again.");
        string? url = null;
        // A reachable server can still refuse, so a missing url falls through to a message chosen
        // by the reply status.
        if (reply.Ok && reply.Raw is { } body && body.TryGetProperty("url", out var u))
            url = u.GetString();
        if (url is null)
            throw new UpdateException(reply.Status == "rate_limited"
                ? "Too many update attempts from this network. Try again in an hour."
                : "The update server could not give a download link right now. Try again later.");
        // An address from the server is still not trusted on its own: only the
        // site's own secure host is ever followed, even from a genuine reply.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, allowedHost ?? "downloads.drasalix.example", StringComparison.OrdinalIgnoreCase))
            throw new UpdateException(
                "The download address is not one DrasaLix trusts, so nothing was downloaded.");
        // Downloads are grouped under the announced version, which is what CleanUp later compares
        // against the running version.
        var folder = Path.Combine(UpdatesFolder, notice.Latest);
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, Path.GetFileName(package.File));
        var partial = dest + ".partial";
        try
        {
            // Redirects are refused so the response can only come from the host already checked
            // above, never one it points on to.
            using var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
                {
                    // The whole file may take longer than the default request timeout;
                    // cancellation comes only through ct.
                    Timeout = Timeout.InfiniteTimeSpan
                }; // a download
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DrasaLix/" + LicenseServer.Version);
            // Reading headers first lets the body stream through the fixed buffer instead of being
            // held in memory.
            using var res = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
                throw new UpdateException($"The download server answered {(int)res.StatusCode}. Try again later.");
            using var sha = SHA256.Create();
            long done = 0;
            await using (var src = await res.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(partial))
            {
                var buf = new byte[128 * 1024];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    // The fingerprint is computed over the same bytes as they are written, so the
                    // file never has to be read a second time.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    progress?.Report((done, package.Size));
                    // The cap allows 1024 bytes of slack over the announced size, so an endless or
                    // oversized stream is stopped early; an exact size match is still enforced
                    // after the loop.
                    if (done > package.Size + 1024)
                        throw new UpdateException(
                            "The download is larger than expected, so it was stopped and nothing was changed.");
                }
                // Hash is only available after the final block, which must come after the loop
                // ends and before the check below.
                sha.TransformFinalBlock([], 0, 0);
            }
            // A dropped connection can end the stream cleanly with fewer bytes, so the count is
            // checked even when no exception was raised.
            if (done != package.Size)
                throw new UpdateException(
                    "The download is incomplete or the wrong size, so nothing was changed. Try again.");
            if (!string.Equals(Convert.ToHexString(sha.Hash!), package.Sha256,
                               StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(
                    "The downloaded file does not match the fingerprint DrasaLix expects, so it was thrown away and nothing was changed.");
            // The file keeps its .partial name until size and fingerprint both match, so dest only
            // ever holds a checked download; overwrite is allowed because a retry for the same
            // version lands in the same folder.
            File.Move(partial, dest, true);
            return dest;
        }
        catch (HttpRequestException)
        {
            // Where a link breaks mid-file.
            throw new UpdateException(
                "The download was interrupted. Check your internet connection and try again.");
        }
        finally
        {
            // A partial file is never kept. The copy that checks out has
            // already been moved into place, so it is never deleted here.
            try
            {
                // Also runs on success, after the move, when the partial file no longer exists.
                if (File.Exists(partial))
                    File.Delete(partial);
            }
            catch
            { /* nothing left behind is not an error */
            }
        }
    }

    // Unzip the downloaded update into a folder of its own, then prove it is
    // genuine before anything is switched over: it has to come out as a copy of DrasaLix,
    // signed by the same key this copy trusts, and it has to be the exact
    // version the announcement said it would be.
    public string Stage(string zip, string version)
    {
        // Unpack with ditto, which carries macOS file metadata and permissions
        // across. The copy is only moved into place once it has proved itself genuine.

        var folder = Path.Combine(Path.GetDirectoryName(zip)!, "staged");
        // A staging folder left by an earlier attempt is removed first, so files from two
        // unpackings never mix.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        var unzip = Process.Start(new ProcessStartInfo("/usr/bin/ditto", ["-x", "-k", zip, folder])
            { UseShellExecute = false, RedirectStandardError = true })!;
        // The staged copy is inspected only after ditto has finished writing it.
        unzip.WaitForExit();
        if (unzip.ExitCode != 0)
            throw new UpdateException("The update could not be unpacked, so nothing was changed.");

        var st = Path.Combine(folder, "Drasalix.app");
        var macos = Path.Combine(st, "Contents", "MacOS");
        if (!Directory.Exists(macos))
            throw new UpdateException(
                "The update does not contain DrasaLix, so nothing was changed.");
        // — prove it genuine before anything is replaced
        var check = Integrity.Verify(macos, trustedKeys ?? LicenseKey.TrustedPublicKeys);
        if (!check.Ok)
            throw new UpdateException(
                "The update's own signature does not check out, so nothing was changed.");
        var plist = Path.Combine(st, "Contents", "Info.plist");
        var m = File.Exists(plist)
            ? Regex.Match(File.ReadAllText(plist),
                          @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>")
            : null;
        // A missing plist, a missing key or any other version string all count as a mismatch.
        if (m is null || !m.Success || m.Groups[1].Value != version)
            throw new UpdateException(
                "The update is not the version it was announced to be, so nothing was changed.");
        return st;
    }

    // The helper script that swaps the staged app in once the running copy has quit.
    public static string ApplyScript => """
        #!/bin/bash
        # DrasaLix update helper: replaces the installed app with the staged copy after the running app has quit.
        APP="$1"; NEW="$2"; PID="$3"; BACKUP="$4"
        for i in $(seq 1 240); do kill -0 "$PID" 2>/dev/null || break; sleep 0.5; done
        if kill -0 "$PID" 2>/dev/null; then exit 1; fi          # still running: leave everything exactly as it is
        rm -rf "$BACKUP"; mkdir -p "$(dirname "$BACKUP")"
        mv "$APP" "$BACKUP" || exit 1
        if ! mv "$NEW" "$APP"; then mv "$BACKUP" "$APP"; exit 1; fi
        xattr -cr "$APP" 2>/dev/null
        if ! codesign --force --deep --sign - "$APP" 2>/dev/null; then rm -rf "$APP"; mv "$BACKUP" "$APP"; exit 1; fi
        open "$APP"
        """;

    // Hand the swap over to a detached helper that waits for this copy of
    // the app to quit before it touches anything.
    public static void ApplyMac(string stagedApp)
    {
        // Fails before the script is written if the running copy is not inside a recognised
        // bundle.
        var target = Uninstaller.BundleOf(AppContext.BaseDirectory)
            ?? throw new UpdateException("This copy of DrasaLix was not installed the normal way, so it cannot replace itself.");
        var script = Path.Combine(UpdatesFolder, "apply-update.sh");
        // The literal's eight-space indent is stripped so the shebang starts the file; carriage
        // returns would break bash.
        File.WriteAllText(script, ApplyScript.Replace("\r", "").Replace("        ", ""));
        // The replaced app is kept here, outside the staged copy, so the script can move it back
        // if the swap or re-signing fails.
        var backup = Path.Combine(UpdatesFolder, "previous", "Drasalix.app");
        // nohup keeps the script running after this copy has gone; the paths
        // are passed as separate arguments, never pasted into the command
        Process.Start(new ProcessStartInfo("/bin/sh",
            ["-c", "nohup /bin/bash \"$0\" \"$1\" \"$2\" \"$3\" \"$4\" >/dev/null 2>&1 &",
             script, target, stagedApp, Environment.ProcessId.ToString(), backup])
            { UseShellExecute = false });
    }
    // Windows: run the edition's own setup, upgrading the installed copy.
    // Quitting for the installer is the caller's job, after this returns.
    public static void ApplyWindows(string setupExe)
    {
        // Shell execution is used so Windows can start the setup as a separate program; this
        // method does not wait for it.
        Process.Start(new ProcessStartInfo(setupExe, "/S /UPDATE")
            { UseShellExecute = true });
    }
}
