/*
 * Finds, verifies and stages application updates from either an HTTPS location or a folder.
 * CheckAsync reads update.json from the configured source, records when the check happened, and
 * passes the bytes to Evaluate. Evaluate parses, validates and signature-checks the manifest
 * before it compares versions. The resulting AvailableUpdate carries its source into
 * DownloadAndStageAsync. That method streams the package into a new per-download directory,
 * enforces the signed size and SHA-256, and then has Extract unpack exactly the expected
 * executables. CleanUp later removes week-old download directories unless a pending RunOnce entry
 * shows that an update is still finishing.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using OneMoreSync.Core.Licensing;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Updates;

/// <summary>An update that's been verified and can be installed.</summary>
public sealed record AvailableUpdate(
    Version Version,
    string Notes,
    string? ReleaseNotesUrl,
    UpdatePackage Package,
    string Source);

/// <summary>The answer to “is there an update?”, including the ways that can go wrong.</summary>
public sealed record UpdateCheckResult(
    AvailableUpdate? Update,
    string? Error)
{
    /// <summary>Whether there is nothing to install and nothing went wrong.</summary>
    public bool IsUpToDate => Update == null && Error == null;
}

/// <summary>
/// Finds, downloads and prepares updates.
/// </summary>
/// <remarks>
/// The check and the download are deliberately separate from installing. The publisher's public key
/// is built into the assembly, so update information that isn't signed with it is refused rather
/// than installed.
/// </remarks>
public sealed class UpdateManager
{
    /// <summary>Do not ask again for a day after a check.</summary>
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// These are the exact entry names Extract accepts. An archive must contain each of them once,
    /// matched case-insensitively, and nothing else, and Extract compares the number of names it
    /// finds against this array's length.
    /// </summary>
    private static readonly string[] PackageFiles = ["OneMoreSync.exe", "OneMoreSync.Updater.exe"];

    private readonly AppSettings _settings;
    private readonly string _publicKey;
    private readonly HttpClient _http;
    private readonly Version _currentVersion;
    private readonly string _updatesDirectory;

    /// <summary>Creates an update manager.</summary>
    /// <param name="handler">Lets tests use a fake response instead of the network.</param>
    /// <param name="currentVersion">Overrides the app's version, again only for tests.</param>
    /// <param name="updatesDirectory">Overrides where downloads are kept, again only for tests.</param>
    /// <param name="publicKey">Overrides the key, again only for tests.</param>
    public UpdateManager(
        AppSettings settings,
        HttpMessageHandler? handler = null,
        Version? currentVersion = null,
        string? updatesDirectory = null,
        string? publicKey = null)
    {
        _settings = settings;
        _publicKey = publicKey ?? PublicKey;
        _currentVersion = currentVersion ?? AppInfo.Version;
        _updatesDirectory = updatesDirectory ?? AppInfo.UpdatesDirectory;
        // Redirects are not followed, so a 3xx reply counts as a failure in CheckAsync and makes
        // EnsureSuccessStatusCode throw during a download instead of going to another host.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // This caps buffered reads, such as the manifest, at 256 KiB. The package download
            // reads only the headers and then streams, so the signed size limits it instead. The
            // 30-minute timeout bounds each whole request, and CheckAsync adds its own 30-second
            // limit.
            MaxResponseContentBufferSize = 262_144,
            Timeout = TimeSpan.FromMinutes(30)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"OneMoreSync/{AppInfo.DisplayVersion} (Windows)");
    }

    /// <summary>Where updates are found: a web address or a folder on the publisher's network share.</summary>
    public string Source
    {
        get
        {
            var configured = _settings.UpdateSource;
            // An empty setting means the built-in default location is used.
            return configured.Length > 0 ? configured : "https://updates.example/software/one-more-sync-windows/update/";
        }
    }

    /// <summary>
    /// Anything that doesn't start with an http or https scheme is treated as a file-system path.
    /// </summary>
    private static bool IsWeb(string source)
        => source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the app should quietly look for an update on this launch.</summary>
    /// <remarks>
    /// Only when automatic checks are on, and then when there has been no check yet, when the last one
    /// is at least <see cref="AutomaticCheckInterval"/> (24 hours) ago, or when its time lies in the
    /// future because the clock was changed.
    /// </remarks>
    public bool IsAutomaticCheckDue
        => _settings.AutomaticUpdateChecks
            && (_settings.LastUpdateCheck is not { } lastCheck
            || DateTimeOffset.Now - lastCheck >= AutomaticCheckInterval || lastCheck > DateTimeOffset.Now);

    /// <summary>Looks for a newer version and checks that it really comes from the publisher.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellation = default)
    {
        var source = Source;
        byte[] data;
        try
        {
            if (IsWeb(source))
            {
                // A trailing slash is added first so that update.json is resolved inside the last
                // path segment; without it, relative resolution would replace that segment.
                var uri = new Uri(new Uri(source.EndsWith('/') ? source : source + "/"), "update.json");
                if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) // the loopback exception is only for tests
                    return new UpdateCheckResult(null, "The update address must use https.");
                // Linking keeps the caller's token in effect while adding a 30-second ceiling for
                // the manifest fetch.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var reply = await _http.GetAsync(uri, timeout.Token).ConfigureAwait(false);
                if (!reply.IsSuccessStatusCode)
                    return new UpdateCheckResult(null, "The update server didn’t answer as expected. Try again later.");
                data = await reply.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            }
            else
            {
                var file = Path.Combine(source, "update.json");
                if (!File.Exists(file))
                    return new UpdateCheckResult(null, "There is no update.json in the update folder.");
                await using var stream = File.OpenRead(file);
                // The size is checked before the buffer is allocated, which also keeps the int
                // cast below within range.
                if (stream.Length > 262_144)
                    return new UpdateCheckResult(null, "The update information is too large.");
                data = new byte[(int)stream.Length];
                await stream.ReadExactlyAsync(data, cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or IOException or UnauthorizedAccessException or UriFormatException)
        {
            // A timeout also surfaces as OperationCanceledException. It is rethrown only when the
            // caller cancelled; otherwise it becomes the connection message.
            if (cancellation.IsCancellationRequested) throw;
            return new UpdateCheckResult(null, "One More Sync couldn’t reach the update folder. Check your connection and try again.");
        }
        // The time is recorded once data was obtained but before evaluation, so a manifest that
        // fails verification still postpones the next automatic check by a day.
        _settings.LastUpdateCheck = DateTimeOffset.Now;
        return Evaluate(data, source, _currentVersion,
            AppInfo.Architecture,
            Environment.OSVersion.Version.Build, _publicKey);
    }

    /// <summary>Checks a manifest without touching the network.</summary>
    public static UpdateCheckResult Evaluate(ReadOnlySpan<byte> manifestJson, string source, Version currentVersion,
        string architecture, int osBuild, string? publicKey = null)
    {
        publicKey ??= PublicKey;
        if (manifestJson.Length > 262_144)
            return new UpdateCheckResult(null, "The update information is too large.");
        UpdateManifest? manifest;
        try
        {
            // A UTF-8 byte-order mark is skipped so the deserializer sees plain JSON.
            if (manifestJson.Length >= 3 && manifestJson[0] == 0xEF && manifestJson[1] == 0xBB && manifestJson[2] == 0xBF)
                manifestJson = manifestJson[3..];
            manifest = JsonSerializer.Deserialize(manifestJson, UpdateJsonContext.Default.UpdateManifest);
        }
        catch (JsonException)
        {
            manifest = null;
        }
        if (manifest == null || !Version.TryParse(manifest.Version, out var version))
            return new UpdateCheckResult(null, "The update information couldn’t be read.");
        if (version.Build < 0 || version.Revision >= 0
            || manifest.Packages is not { Count: > 0 and <= 2 } packages
            || packages.Any(item => item.Key is not ("x64" or "arm64")
                || !IsPackageMetadataValid(item.Value)))
            return new UpdateCheckResult(null, "The update information couldn’t be read.");
        // Require a key rather than treating a build without one as trusted.
        if (publicKey.Length == 0 || string.IsNullOrEmpty(manifest.Signature)
            || !SignatureVerifier.Verify(publicKey, Encoding.UTF8.GetBytes(SignedText(manifest)), manifest.Signature))
            return new UpdateCheckResult(null, "The update information couldn’t be verified.");

        // An equal or older version gives a result whose IsUpToDate is true.
        if (version <= currentVersion)
            return new UpdateCheckResult(null, null);       // already up to date: nothing to report
        if (manifest.MinimumOsBuild > osBuild)
            return new UpdateCheckResult(null,
                $"Version {version} is available, but this PC needs a newer version of Windows.");
        // A missing package for this architecture also yields IsUpToDate rather than an error.
        if (!manifest.Packages.TryGetValue(architecture, out var package))
            return new UpdateCheckResult(null, null);      // no build for this computer; nothing to offer
        return new UpdateCheckResult(new AvailableUpdate(
            version, manifest.Notes ?? "", manifest.ReleaseNotesUrl, package, source), null);
    }

    // These values become file names and URLs later. A signed manifest should still obey
    // the same limits as every other network response; do not trust an edge-case filename.
    private static bool IsPackageMetadataValid(UpdatePackage? package)
        => package?.File is { Length: > 4 and <= 128 }
            && package.Sha256 is { Length: 64 } && package.Size is > 0 and <= 268_435_456
            && package.File.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && char.IsAsciiLetterOrDigit(package.File[0])
            && package.File.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_')
            && package.Sha256.All(char.IsAsciiHexDigit);

    /// <summary>
    /// The canonical form signed for update metadata. The free-text fields are Base64 and package fields
    /// are ordered by architecture, making it independent of JSON layout and unambiguous to parse.
    /// </summary>
    public static string SignedText(UpdateManifest manifest)
        => $"oms-update-v1|{manifest.Version}|{manifest.MinimumOsBuild.ToString(CultureInfo.InvariantCulture)}|"
            + $"{EncodeText(manifest.Notes)}|{EncodeText(manifest.ReleaseNotesUrl)}|"
            + string.Join("|", manifest.Packages.OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => $"{item.Key}={item.Value.File},{item.Value.Sha256.ToLowerInvariant()},{item.Value.Size.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Base64 keeps pipes or line breaks in the notes or URL from shifting field boundaries; the
    /// notes Hi become SGk=. Null and empty both encode as an empty string, so they sign
    /// identically.
    /// </summary>
    private static string EncodeText(string? value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));

    /// <summary>
    /// The key is read from the assembly's UpdatePublicKey metadata. When that is absent the key is
    /// empty, and Evaluate refuses every manifest.
    /// </summary>
    private static readonly string PublicKey = typeof(UpdateManager).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "UpdatePublicKey")?.Value ?? "";

    /// <summary>Downloads the package, checking it against the manifest, and unpacks it.</summary>
    /// <returns>The directory the files were unpacked into; this is what gets installed.</returns>
    public async Task<string> DownloadAndStageAsync(AvailableUpdate update, IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        // The metadata is checked again because AvailableUpdate is a public record that callers
        // can build without Evaluate. The file name may not contain separators, so Path.Combine
        // and the relative Uri stay inside the source directory.
        if (!IsPackageMetadataValid(update.Package))
            throw new InvalidDataException("The update information couldn’t be read.");
        // Version 1.4.2 gives a directory named 1.4.2, a hyphen and 32 hex digits. The GUID keeps
        // repeated downloads from sharing a path, where CreateNew would throw. ToString(3) relies
        // on the three-part version that Evaluate enforces.
        var versionDirectory = Path.Combine(_updatesDirectory, $"{update.Version.ToString(3)}-{Guid.NewGuid():N}");
        var packagePath = Path.Combine(versionDirectory, "package.zip");
        var filesDirectory = Path.Combine(versionDirectory, "files");
        Directory.CreateDirectory(versionDirectory);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        try
        {
            if (IsWeb(update.Source))
            {
                // Resolve every package file relative to the same directory as update.json.
                var baseUri = new Uri(update.Source.TrimEnd('/') + "/");
                if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
                    throw new InvalidDataException("The update address must use HTTPS.");
                using var reply = await _http.GetAsync(new Uri(baseUri, update.Package.File),
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                // Any non-2xx status, including an unfollowed redirect, throws here and triggers
                // the cleanup below.
                reply.EnsureSuccessStatusCode();
                await using (var input = await reply.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
                    await CopyAndVerifyAsync(input).ConfigureAwait(false);
            }
            else
            {
                await using var input = File.OpenRead(Path.Combine(update.Source, update.Package.File));
                await CopyAndVerifyAsync(input).ConfigureAwait(false);
            }
            // A cancellation that arrives just as the copy finishes still stops the method before
            // extraction.
            timeout.Token.ThrowIfCancellationRequested();

            Extract(packagePath, filesDirectory);
            File.Delete(packagePath);  // the extracted files are all that's needed from here
            return filesDirectory;
        }
        catch
        {
            // Do not leave a partial or damaged version directory for the next startup to find.
            try { Directory.Delete(versionDirectory, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            // The original exception reaches the caller. IO and access failures while deleting the
            // directory are ignored so that they don't replace it.
            throw;
        }

        // This local function shares packagePath, timeout, progress and update with the enclosing
        // method. The hash is computed over exactly the bytes written to disk.
        async Task CopyAndVerifyAsync(Stream input)
        {
            await using var output = new FileStream(packagePath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65_536, true);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The size is checked on every chunk, so an oversized stream stops at the first
                // chunk beyond the signed size instead of filling the disk.
                if (total > update.Package.Size)
                    throw new InvalidDataException("The update is larger than expected.");
                sha.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
                // Progress is a fraction from 0 to 1; 32 MiB of a 128 MiB package reports 0.25.
                progress?.Report(total / (double)update.Package.Size);
            }
            // A stream that ends early still leaves the loop normally, so both the exact total and
            // the hash are required. The hex comparison ignores case.
            if (total != update.Package.Size
                || !Convert.ToHexStringLower(sha.GetHashAndReset())
                    .Equals(update.Package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update is damaged or incomplete.");
        }
    }

    /// <summary>Unpacks the two files an update contains and nothing else, whatever the archive claims.</summary>
    public static void Extract(string zipPath, string targetDirectory)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expected = 0;
        foreach (var entry in archive.Entries)
        {
            // Only exact names from PackageFiles pass, so no entry can carry directory parts. Each
            // length is compared with what remains of the 512 MiB budget instead of being summed
            // first, which avoids overflow. After a 300 MiB entry, a 250 MiB one exceeds the 212
            // MiB left and is rejected.
            if (!PackageFiles.Contains(entry.FullName, StringComparer.OrdinalIgnoreCase)
                || !names.Add(entry.FullName) || entry.Length <= 0
                || entry.Length > 512L * 1024 * 1024 - expected)
                throw new InvalidDataException("The update package contains an unexpected, duplicate or oversized file.");
            expected += entry.Length;
        }
        // Every entry is validated before anything is written, and an archive missing either file
        // fails here.
        if (names.Count != PackageFiles.Length)
            throw new InvalidDataException("The update package doesn’t contain both One More Sync and its updater.");

        Directory.CreateDirectory(targetDirectory);
        foreach (var entry in archive.Entries)
        {
            using var input = entry.Open();
            // CreateNew refuses to overwrite a file that already exists in the target directory.
            using var output = new FileStream(Path.Combine(targetDirectory, entry.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[65_536];
            long written = 0;
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                written += read;
                // The stream is counted against the declared Length because the size budget above
                // was computed from that value.
                if (written > entry.Length) throw new InvalidDataException("The update package is damaged.");
                output.Write(buffer, 0, read);
            }
            if (written != entry.Length) throw new InvalidDataException("The update package is incomplete.");
            // Flushing through to disk makes the staged files durable before the caller installs
            // them.
            output.Flush(true);
        }
    }

    /// <summary>
    /// Removes update directories left behind for more than a week, unless an update is still waiting
    /// to finish. Everything in there is re-downloadable, so this is housekeeping rather than rescue.
    /// </summary>
    public void CleanUp()
    {
        // Exceptions for which AppRegistry.IsRegistryFailure returns true are swallowed; any
        // others propagate to the caller.
        try
        {
            // The updater registers itself to relaunch the app once; wait for it rather than
            // deleting the directory it's running from.
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce");
            // If either RunOnce value is present, the updater hasn't finished, so nothing is
            // removed on this call.
            if (run?.GetValue("!OneMoreSyncUpdate") != null || run?.GetValue("OneMoreSyncUpdate") != null)
                return;
            if (!Directory.Exists(_updatesDirectory)) return;
            // The decision uses each directory's last write time: one written 8 days ago is
            // deleted, while a 6-day-old one is kept.
            var cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (var directory in Directory.EnumerateDirectories(_updatesDirectory))
                if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                    Directory.Delete(directory, true);
        }
        catch (Exception exception) when (AppRegistry.IsRegistryFailure(exception)) { }
    }
}
