/*
 * Builds a zipped two-file package and a manifest naming it for this machine's architecture, with
 * its SHA-256 and size. It signs the manifest with a new P-256 key, serves the folder and points
 * the "Updates/Source" setting at the server's URL. It then checks that UpdateManager finds
 * version 9.0.0, clears the automatic-check flag and stages the files. Finally, a manager holding
 * a different public key must reject the same manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OneMoreSync.Core.Updates;
using OneMoreSync.Stubs;

namespace OneMoreSync.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task CheckFindsTheSignedUpdateOnTheConfiguredSourceAndStagesIt()
    {
        var served = _host.Folder("served");
        var zip = Path.Combine(served, "OneMoreSync-9.0.0.zip");
        // Disposing the archive before hashing makes the hash and size cover the finished zip.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "OneMoreSync.exe", "OneMoreSync.Updater.exe" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(name);
            }
        }
        var manifest = new UpdateManifest
        {
            Version = "9.0.0",
            Notes = "Faster",
            Packages = { [AppInfo.Architecture] = new UpdatePackage
            {
                File = "OneMoreSync-9.0.0.zip",
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))),
                Size = new FileInfo(zip).Length,
            } },
        };
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers SignedText, taken before Signature is set, and is checked with the
        // public key passed below.
        manifest.Signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(UpdateManager.SignedText(manifest)), HashAlgorithmName.SHA256));
        File.WriteAllText(Path.Combine(served, "update.json"), JsonSerializer.Serialize(manifest));
        using var server = new UpdateServerStandIn(served);
        _host.Registry.SetString("Updates", "Source", server.Url);
        // Version 1.0.0 is below 9.0.0, so the served manifest counts as an update.
        var updates = new UpdateManager(_host.Settings, currentVersion: new Version(1, 0, 0),
            updatesDirectory: Path.Combine(_host.Root, "updates"), publicKey: Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()));

        var result = await updates.CheckAsync();
        Assert.Null(result.Error);
        Assert.Equal(new Version(9, 0, 0), result.Update!.Version);
        Assert.False(updates.IsAutomaticCheckDue);
        var staged = await updates.DownloadAndStageAsync(result.Update);
        // Each entry holds its own name, so the staged file's text shows it was extracted intact.
        Assert.Equal("OneMoreSync.exe", File.ReadAllText(Path.Combine(staged, "OneMoreSync.exe")));

        // Shares the settings, and so the same source, but holds an unrelated key, so verification
        // fails.
        var otherKey = new UpdateManager(_host.Settings, currentVersion: new Version(1, 0, 0),
            publicKey: Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()));
        Assert.Equal("The update information couldn’t be verified.", (await otherKey.CheckAsync()).Error);
    }
}
