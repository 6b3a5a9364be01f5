using System.Security.Cryptography;
using System.Text;
using OneMoreSync.Core.Licensing;
using OneMoreSync.Stubs;

namespace OneMoreSync.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly TestHost _host = new();
    private DateTimeOffset _now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    public void Dispose() => _host.Dispose();

    private LicenseManager Manager(ILicenceService? service = null, string publicKey = "", string? root = null) => new(
        new RegistryLicenceStore(new OneMoreSync.Core.Storage.AppRegistry(root ?? _host.Registry.RootPath)),
        new TrialStateFile(Path.Combine(_host.Root, "trial.dat")),
        service, publicKey, "device-1", "PC", () => _now);

    [Fact]
    public void TrialRunsTwoWeeksAndAWoundBackClockOrClearedStoreDoesNotRestartIt()
    {
        var licence = Manager();
        Assert.Equal((LicenseState.Trial, 14), (licence.Status.State, licence.Status.TrialDaysLeft));

        _now = _now.AddDays(14);
        Assert.False(licence.CanContinueSyncing);
        Assert.Equal(LicenseState.Expired, licence.Status.State);
        licence.RememberTime();

        _now = _now.AddDays(-10);
        Assert.False(Manager().CanContinueSyncing);
        Assert.False(Manager(root: _host.Registry.RootPath + "-cleared").CanContinueSyncing);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServiceAndTheTrialGoesOn()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
        var payload = Encoding.UTF8.GetBytes("K-1|Test Owner");
        var key = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256));
        using var server = new LicenceServerStandIn();
        var licence = Manager(new HttpLicenceService(server.Url, null), publicKey);

        Assert.Equal("This key isn’t valid.", (await licence.EnterKeyAsync("not a key")).Message);
        Assert.Equal(0, server.Requests);

        var result = await licence.EnterKeyAsync(key);
        Assert.False(result.Success);
        Assert.Contains("activates no keys", result.Message);
        Assert.Equal(1, server.Requests);
        Assert.Equal(LicenseState.Trial, licence.Status.State);
        Assert.False((await Manager().EnterKeyAsync(key)).Success);
    }
}
