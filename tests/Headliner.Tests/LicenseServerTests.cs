using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Headliner.Core.Licensing;
using LicenseServer;

namespace Headliner.Tests;

/// <summary>
/// Licensing jobs through LicenseState's own HttpActivationClient, pointed by
/// HEADLINER_ACTIVATION_URL at the stand-in server that refuses everything. Keys and receipts
/// are made with a test product's throwaway key pairs, never the real product's.
/// </summary>
[Collection("Environment variables")]
public sealed class LicenseServerTests : IDisposable
{
    const string UrlVariable = "HEADLINER_ACTIVATION_URL";
    readonly string? _savedUrl = Environment.GetEnvironmentVariable(UrlVariable);
    readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256), _server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly LicenseProduct _product;
    readonly TempDir _t = new();
    RefusingLicenseServer? _srv;

    public LicenseServerTests() => _product = LicenseProduct.HeadlinerKaraoke with
    {
        Slug = "test-product", DisplayName = "Test Product", KeyPrefix = "TEST1-",
        PublicKey = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo()),
        ActivationPublicKey = Convert.ToBase64String(_server.ExportSubjectPublicKeyInfo()),
    };

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UrlVariable, _savedUrl);
        _srv?.Dispose();
        _t.Dispose();
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts the stand-in and points the client at it.</summary>
    void Serve()
    {
        _srv = new RefusingLicenseServer(FreePort());
        Environment.SetEnvironmentVariable(UrlVariable, _srv.Url);
    }

    string Key() => LicenseKeys.Sign(_product, new LicensePayload { Id = "T1", Name = "Ann" }, _signer);

    /// <summary>The server's refusal, as the UI would explain it.</summary>
    static LicenseNotice Refusal(LicenseState lic) =>
        lic.Explain(new ActivationException(RefusingLicenseServer.Code, RefusingLicenseServer.Error));

    /// <summary>A copy registered earlier: the test key plus a receipt signed with the test server key.</summary>
    LicenseState Licensed()
    {
        File.WriteAllText(Path.Combine(_t.Path, "license.key"), Key());
        var receipt = JsonSerializer.SerializeToUtf8Bytes(new Receipt
            { V = 1, LicenseId = "T1", MachineHash = "pc", ValidUntil = DateTime.Now.AddDays(30).ToString("s") });
        var sig = _server.SignData(receipt, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        File.WriteAllText(Path.Combine(_t.Path, "license.receipt"), LicenseKeys.B64(receipt) + "." + LicenseKeys.B64(sig));
        var lic = new LicenseState(_product, _t.Path, machineHash: "pc");
        Assert.True(lic.IsLicensed && lic.ExtrasAvailable);
        return lic;
    }

    bool LicenceFilesLeft => File.Exists(Path.Combine(_t.Path, "license.key")) || File.Exists(Path.Combine(_t.Path, "license.receipt"));

    [Fact]
    public async Task Activate_RefusedByServer_NoticeSaysWhy()
    {
        Serve();
        var lic = new LicenseState(_product, _t.Path, machineHash: "pc");

        var n = (await Assert.ThrowsAsync<LicenseProblem>(() => lic.ActivateAsync(Key(), "Ann"))).Notice;
        Assert.Equal(Refusal(lic), n);
        Assert.Equal(RefusingLicenseServer.Error, n.Message);
        Assert.False(lic.IsLicensed || LicenceFilesLeft);
    }

    [Fact]
    public async Task Release_RefusedByServer_StillFreesThisComputer()
    {
        Serve();
        var lic = Licensed();

        var s = await lic.ReleaseAsync();
        Assert.Equal((false, "This computer was released. You can now use the license on your other computer."), (s.Licensed, s.Message));
        Assert.False(LicenceFilesLeft);
        Assert.False(new LicenseState(_product, _t.Path, machineHash: "pc").IsLicensed);
    }

    [Fact]
    public async Task CheckIn_RefusedByServer_LocksAndSaysWhy()
    {
        Serve();
        var lic = Licensed();

        Assert.Equal(Refusal(lic), await lic.CheckInAsync());
        Assert.False(lic.IsLicensed || lic.ExtrasAvailable || LicenceFilesLeft);
    }

    [Fact]
    public async Task UnreachableServer_GivesOfflineNotice_AndKeepsARegisteredCopy()
    {
        Environment.SetEnvironmentVariable(UrlVariable, $"http://127.0.0.1:{FreePort()}/license/api.php");
        var fresh = new LicenseState(_product, Directory.CreateDirectory(Path.Combine(_t.Path, "fresh")).FullName, machineHash: "pc");
        Assert.Equal(NoticeKind.Offline, (await Assert.ThrowsAsync<LicenseProblem>(() => fresh.ActivateAsync(Key(), "Ann"))).Notice.Kind);

        var lic = Licensed();
        Assert.Null(await lic.CheckInAsync());
        Assert.Equal(NoticeKind.Offline, (await Assert.ThrowsAsync<LicenseProblem>(lic.ReleaseAsync)).Notice.Kind);
        Assert.True(lic.IsLicensed && LicenceFilesLeft);
    }

    [Fact]
    public async Task FactsPackage_RefusedWithoutLicence()
    {
        Serve();
        File.WriteAllText(Path.Combine(_t.Path, "license.key"), Key());

        Assert.Null(await PackageClient.GetInfoAsync(_product, _t.Path, "1.0.0"));
        var ex = await Assert.ThrowsAsync<ActivationException>(() => PackageClient.DownloadAsync(_product, _t.Path, "1.0.0"));
        Assert.Equal((RefusingLicenseServer.Code, RefusingLicenseServer.Error), (ex.Code, ex.Message));
    }
}
