/*
 * Finds, downloads and installs application updates through Velopack from a feed signed with an
 * ECDSA key embedded as a manifest resource. SignedSource fetches a per-architecture JSON
 * envelope, verifies the signature over its payload, cross-checks the signed fields against this
 * installation, and returns the feed only when its build is newer than the running file's private
 * version part. DesktopUpdate keeps a phase string, reported through Status and notify, and its
 * guards require Check, Download and Apply in that order. For installs under Program Files, Apply
 * relaunches the executable elevated. PrepareProtected then fetches and verifies the feed again,
 * places a verified package copy, starts Update.exe and returns its process id.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Sources;

namespace Kousei;

sealed class SignedSource : SimpleWebSource
{
    /// <summary>
    /// Read from the "UpdateOrigin" assembly metadata; Single throws unless exactly one such
    /// attribute exists, so the type cannot initialize without it.
    /// </summary>
    internal static readonly Uri Origin;
    static readonly HttpClient Http;

    /// <summary>
    /// Every architecture other than Arm64 is treated as x64.
    /// </summary>
    internal static string Cpu => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
    internal static string Target => Cpu == "x64" ? "windows-x86_64" : "windows-arm64";
    internal static System.Diagnostics.FileVersionInfo Local => System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);
    internal static string Product => $"{Local.FileMajorPart}.{Local.FileMinorPart}";

    static SignedSource()
    {
        Origin = new(Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "UpdateOrigin").Value!);
        // With redirects off, requests stay on Origin; responses over 64 KiB fail to buffer and
        // throw.
        Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        Http.Timeout = TimeSpan.FromSeconds(20);
        Http.MaxResponseContentBufferSize = 64 * 1024;
    }

    public SignedSource() : base(new Uri(Origin, "/downloads/files/")) { }

    public override async Task<VelopackAssetFeed> GetReleaseFeed(Velopack.Logging.IVelopackLogger logger,
        string appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // The channel argument does not pick the URL; e.g. an Arm64 process fetches
        // /downloads/updates/windows-arm64.json and the channel is checked afterwards.
        using var response = await Http.GetAsync(new Uri(Origin, "/downloads/updates/" + Target + ".json"));
        // A 404 means no release is published and yields an empty feed.
        if (response.StatusCode == HttpStatusCode.NotFound) return new VelopackAssetFeed();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        var payload = document.RootElement.GetProperty("payload").GetBytesFromBase64();
        var signature = document.RootElement.GetProperty("signature").GetBytesFromBase64();
        using var key = ECDsa.Create();
        using var reader = new StreamReader(typeof(SignedSource).Assembly
            .GetManifestResourceStream("Kousei.UpdateKey")!);
        key.ImportFromPem(reader.ReadToEnd());
        // The DER-encoded ECDSA/SHA-256 signature is checked before the payload is parsed as JSON.
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("The update signature is invalid.");
        using var signed = JsonDocument.Parse(payload);
        var update = signed.RootElement;
        var build = update.GetProperty("build").GetInt32();
        var product = update.GetProperty("product").GetString()!;
        var feed = VelopackAssetFeed.FromJson(update.GetProperty("feed").GetRawText());
        // The feed must contain exactly one asset, or Single throws.
        var asset = feed.Assets.Single();
        // Each signed field must fit this install, e.g. channel "win-x64" on x64 and, for Product
        // "2.3" with build 41, asset version "2.3.41", plus a full Kousei package, a positive
        // size, a plain file name and a 64-digit hex SHA-256.
        if (update.GetProperty("target").GetString() != Target ||
            update.GetProperty("origin").GetString() != Origin.GetLeftPart(UriPartial.Authority) ||
            channel != "win-" + Cpu ||
            asset.PackageId != "Kousei" || asset.Type != VelopackAssetType.Full ||
            asset.Version.ToString() != product + "." + build || asset.Size <= 0 ||
            !Regex.IsMatch(asset.FileName, @"\AKousei-[a-zA-Z0-9._-]+-full\.nupkg\z") ||
            !Regex.IsMatch(asset.SHA256, @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("The update does not match this installation.");
        // Only a strictly higher build returns the feed; an equal or older build gets an empty
        // feed.
        return build > Local.FilePrivatePart ? feed : new VelopackAssetFeed();
    }
}

/// A signed, user-approved update state machine.
sealed class DesktopUpdate
{
    readonly Action notify;
    /// <summary>
    /// Used only to deliver download progress, whose callback may arrive on another thread.
    /// </summary>
    readonly Action<Action> dispatch;
    readonly UpdateManager manager = new(new SignedSource());
    /// <summary>
    /// While this file exists, automatic checks are skipped.
    /// </summary>
    readonly string optOut;
    UpdateInfo? candidate;
    string phase = "idle", detail = "";
    int? percent;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first automatic check always passes the six-hour gate.
    /// </summary>
    DateTime last;

    internal DesktopUpdate(string storage, Action notify, Action<Action> dispatch)
    {
        optOut = Path.Combine(storage, "disable-update-checks");
        this.notify = notify;
        this.dispatch = dispatch;
    }

    internal object Status() => new { phase, detail, percent, automatic =
        !File.Exists(optOut), revision = SignedSource.Local.FilePrivatePart, version = SignedSource.Product };

    void Change(string next, string message = "")
    {
        phase = next; detail = message; notify();
    }

    internal async Task Check(bool manual)
    {
        // Checks are refused during active phases; "idle", "current", "available" and "error"
        // allow a new one.
        if (phase is "checking" or "downloading" or "ready" or "verifying" or "permission" or "installing") return;
        // last is set before the network call, so a failed check also starts the six-hour wait for
        // automatic checks.
        if (!manual && (File.Exists(optOut) || DateTime.UtcNow - last < TimeSpan.FromHours(6))) return;
        last = DateTime.UtcNow;
        Change("checking");
        try { candidate = await manager.CheckForUpdatesAsync(); Change(candidate == null ? "current" : "available"); }
        catch (Exception error) { candidate = null; Change("error", error.Message); }
    }

    internal void Automatic(bool enabled)
    {
        // Deleting a file that does not exist does not throw, so enabling twice is harmless.
        if (enabled) File.Delete(optOut); else File.WriteAllText(optOut, "");
    }

    internal async Task Download()
    {
        if (candidate == null || phase != "available") throw new IOException("No update is available.");
        percent = null; Change("downloading");
        try
        {
            await manager.DownloadUpdatesAsync(candidate, value => dispatch(() => { percent = value; notify(); }));
            Change("ready");
        }
        catch (Exception error) { Change("available", error.Message); throw; }
    }

    internal async Task Apply()
    {
        if (candidate == null || phase != "ready") throw new IOException("The update is not ready.");
        var release = candidate.TargetFullRelease;
        var locator = Velopack.Locators.VelopackLocator.Current;
        var path = Path.Combine(locator.PackagesDir, release.FileName);
        // Verify the exact payload that will be shown to Update.exe.
        try
        {
            Change("verifying");
            bool valid;
            using (var package = File.OpenRead(path))
            {
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(package));
                // ToHexString yields uppercase digits, hence the case-insensitive comparison with
                // the feed's SHA-256.
                valid = package.Length == release.Size && digest.Equals(release.SHA256, StringComparison.OrdinalIgnoreCase);
            }
            if (!valid)
            {
                // The bad file is removed so the next Download fetches it anew; the catch below
                // returns the phase to "available".
                File.Delete(path);
                throw new InvalidDataException("The downloaded update is invalid. Select Update to download it again.");
            }
        }
        catch (Exception error) { Change("available", error.Message); throw; }
        try
        {
            if (IsProtected())
            {
                var request = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
                    { UseShellExecute = true, Verb = "runas" };
                request.ArgumentList.Add("--prepare-protected-update");
                request.ArgumentList.Add(Environment.ProcessId.ToString());
                request.ArgumentList.Add(path);
                Change("permission");
                // Run off the calling thread because starting with an elevation prompt can block.
                var started = await Task.Run(() => System.Diagnostics.Process.Start(request));
                using var helper = started ?? throw new IOException("The update was not approved.");
                Change("verifying");
                await helper.WaitForExitAsync();
                // PrepareProtected returns 1 when it refuses and the updater's process id on
                // success, so exit codes of 1 or less count as failure.
                if (helper.ExitCode <= 1) throw new IOException("Could not prepare the protected installation.");
                // Starts Kousei.exe one level above the base directory, passing the updater's
                // process id.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Kousei.exe"))) {
                        UseShellExecute = false, ArgumentList = { "--resume-after-update", helper.ExitCode.ToString() } });
            }
            else
            {
                manager.WaitExitThenApplyUpdates(release, false, true);
            }
        }
        catch (Exception error) { Change("ready", error.Message); throw; }
        // Reached only once the update has been handed off without an exception.
        Change("installing");
    }

    static bool IsProtected()
    {
        var directory = Path.GetFullPath(AppContext.BaseDirectory);
        // Folders that resolve to empty paths are dropped, and the trailing separator makes
        // "C:\Program Files\Kousei\current\" match while "C:\Program FilesX\" does not.
        return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(path => path.Length > 0)
            .Any(path => directory.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    internal static async Task<int> PrepareProtected(int caller, string downloaded)
    {
        // Returns 1 unless the install is protected and the process runs as SYSTEM or an
        // administrator.
        if (!IsProtected() || !System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem && !new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)) return 1;
        // Trimming the trailing separator first makes GetParent return the install root, e.g.
        // "...\Kousei" for "...\Kousei\current\".
        var root = Directory.GetParent(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!.FullName;
        var dir = Directory.CreateDirectory(Path.Combine(root, "packages")).FullName;
        // The feed is fetched and verified again here rather than trusting the calling process; if
        // no newer build exists, the feed is empty and Single throws.
        var feed = await new SignedSource().GetReleaseFeed(null!, "Kousei", "win-" + SignedSource.Cpu);
        var asset = feed.Assets.Single();
        var temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // The package is copied into a file nobody else can open and that copy is hashed, so
            // the verified bytes are the ones moved into place.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var input = File.OpenRead(downloaded))
            {
                if (input.Length != asset.Size) return 1;
                await input.CopyToAsync(file);
                file.Position = 0;
                if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase)) return 1;
            }
            var package = Path.Combine(dir, asset.FileName);
            // After the move the temp file no longer exists, so the Delete in finally does
            // nothing.
            File.Move(temp, package, true);
            var updater = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "Update.exe"))
                { UseShellExecute = false, WorkingDirectory = root };
            // Update.exe waits for the caller's process to exit, does not restart, and uses the
            // given root and package.
            foreach (var argument in new[]{"apply","--waitPid",caller.ToString(),"--norestart","--rootDir",root,"--packageDir",dir,"--package",package}) updater.ArgumentList.Add(argument);
            using var child = System.Diagnostics.Process.Start(updater);
            // The updater's process id becomes this method's result, or 1 if no process was
            // started.
            return child?.Id ?? 1;
        }
        finally { File.Delete(temp); }
    }
}
