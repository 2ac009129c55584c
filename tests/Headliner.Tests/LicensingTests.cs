/*
 * Runs LicenseState, LicenseKeys, PackageClient and the mapping of server error codes through
 * licence scenarios, using two freshly made P-256 key pairs. One pair signs product keys and the
 * other signs activation receipts, and both public halves go into a copy of the product, so only
 * keys made here verify against it. Tests that need the server start RefusingLicenseServer on a
 * free loopback port and set the activation URL variable; because that variable is shared by the
 * whole process, it is saved at construction and restored in Dispose. Each test writes its key and
 * receipt files in its own temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Headliner.Core.Licensing;
using LicenseServer;

namespace Headliner.Tests;

/// <summary>
/// Licence checks, trial and the server jobs. The server jobs run through LicenseState's own
/// HttpActivationClient, pointed by HEADLINER_ACTIVATION_URL at the stand-in server that refuses
/// everything. Keys and receipts are made with throwaway key pairs, never the real product's.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    const string UrlVariable = "HEADLINER_ACTIVATION_URL";
    static readonly LicenseProduct Product = LicenseProduct.HeadlinerKaraoke;
    /// <summary>
    /// Read once at construction so Dispose can put back the earlier value; a null here removes the
    /// variable again.
    /// </summary>
    readonly string? _savedUrl = Environment.GetEnvironmentVariable(UrlVariable);
    /// <summary>
    /// _signer signs product keys and _server signs receipts. Their public halves are placed in
    /// _test below, so signatures from these pairs pass only for the test product.
    /// </summary>
    readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256), _server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly LicenseProduct _test;
    readonly TempDir _t = new();
    RefusingLicenseServer? _srv;

    public LicensingTests() => _test = Product with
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

    /// <summary>A real-product key in the right shape but signed with a throwaway key pair, so it must never verify.</summary>
    static string Forged()
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return LicenseKeys.Sign(Product, new LicensePayload { Id = "L1", Name = "Ann" }, k);
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free loopback port. Stopping the listener
        // releases the port, so afterwards either the server takes it or nothing listens there.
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
        // Set before any LicenseState in the test is built or contacts the server.
        Environment.SetEnvironmentVariable(UrlVariable, _srv.Url);
    }

    string Key() => LicenseKeys.Sign(_test, new LicensePayload { Id = "T1", Name = "Ann" }, _signer);

    /// <summary>A test-product copy registered earlier: its key plus a receipt signed with the test server key.</summary>
    LicenseState Licensed()
    {
        File.WriteAllText(Path.Combine(_t.Path, "license.key"), Key());
        // The receipt ties licence T1, the id in Key(), to machine hash pc, which matches the
        // machineHash given to LicenseState, and stays valid for 30 days from now.
        var receipt = JsonSerializer.SerializeToUtf8Bytes(new Receipt
            { V = 1, LicenseId = "T1", MachineHash = "pc", ValidUntil = DateTime.Now.AddDays(30).ToString("s") });
        // The receipt file holds the encoded payload and its DER-format SHA-256 signature, joined
        // by a dot.
        var sig = _server.SignData(receipt, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        File.WriteAllText(Path.Combine(_t.Path, "license.receipt"), LicenseKeys.B64(receipt) + "." + LicenseKeys.B64(sig));
        var lic = new LicenseState(_test, _t.Path, machineHash: "pc");
        // Fails early if the prepared files do not load as a licensed copy, so the later asserts
        // test the server step and not this set-up.
        Assert.True(lic.IsLicensed && lic.ExtrasAvailable);
        return lic;
    }

    bool LicenceFilesLeft => File.Exists(Path.Combine(_t.Path, "license.key")) || File.Exists(Path.Combine(_t.Path, "license.receipt"));

    [Fact]
    public async Task KeyThatDoesNotVerifyIsRefused_AndTrialStopsAfterFiveSongs()
    {
        var lic = new LicenseState(Product, _t.Path, machineHash: "pc");
        Assert.True(lic.Enforced);

        var ex = await Assert.ThrowsAsync<LicenseProblem>(() => lic.ActivateAsync(Forged(), "Ann"));
        Assert.Equal(NoticeKind.BadKey, ex.Notice.Kind);
        Assert.False(lic.IsLicensed || LicenceFilesLeft);

        // With no licence the trial limit applies: 4 is allowed and 5 refused, matching the
        // five-song limit in the test name.
        Assert.True(lic.TrialAllowsSong(4));
        Assert.False(lic.TrialAllowsSong(5));
    }

    [Theory]
    [InlineData("HLB1-abc.def", "should start with HLK1-")]
    [InlineData("HLK1-abcdef", "looks incomplete")]
    [InlineData("HLK1-@@@.@@@", "couldn't be read")]
    [InlineData("forged", "isn't valid")]
    public void Verify_GivesTheReasonItRefused(string key, string reason)
    {
        using var pub = LicenseKeys.LoadPublic(Product.PublicKey)!;
        var forged = Forged();
        // The forged key is split with a newline and spaces. Verify must therefore skip whitespace
        // and reach the signature check, giving the signature reason rather than a format one.
        if (key == "forged") key = forged[..30] + "\n  " + forged[30..];
        Assert.Null(LicenseKeys.Verify(Product, key, pub, out var why));
        Assert.Contains(reason, why);
    }

    [Fact]
    public async Task StoredKeyWithoutValidSignatureStartsUnlicensed()
    {
        File.WriteAllText(Path.Combine(_t.Path, "license.key"), Forged());
        File.WriteAllText(Path.Combine(_t.Path, "license.receipt"), "a.b");
        var lic = new LicenseState(Product, _t.Path, machineHash: "pc");

        Assert.False(lic.IsLicensed || lic.ExtrasAvailable);
        var s = lic.Status();
        Assert.Equal((false, true, "Trial: up to 5 songs each time Headliner Karaoke is opened."), (s.Licensed, s.Enforced, s.Message));
        // Without a valid licence, check-in has nothing to report and returns null, while release
        // is refused with Other.
        Assert.Null(await lic.CheckInAsync());
        Assert.Equal(NoticeKind.Other, (await Assert.ThrowsAsync<LicenseProblem>(lic.ReleaseAsync)).Notice.Kind);
    }

    [Fact]
    public void Explain_TurnsServerCodesIntoNotices()
    {
        var lic = new LicenseState(Product, _t.Path, machineHash: "pc");
        var seat = lic.Explain(new ActivationException("seat_in_use", "busy", "FRONT-PC"));
        Assert.Equal((NoticeKind.SeatInUse, "FRONT-PC"), (seat.Kind, seat.OtherComputer));
        Assert.Contains("on the computer named FRONT-PC", seat.Message);
        Assert.Contains("on your other computer", lic.Explain(new ActivationException("seat_in_use", "busy")).Message);
        Assert.Equal([NoticeKind.Offline, NoticeKind.ComputerLimit, NoticeKind.Cancelled, NoticeKind.Expired, NoticeKind.BadKey, NoticeKind.Other],
            new[] { "offline", "limit", "revoked", "expired", "bad_key", "server" }.Select(c => lic.Explain(new ActivationException(c, "m")).Kind));
    }

    [Fact]
    public async Task Activate_RefusedByServer_NoticeSaysWhy()
    {
        Serve();
        var lic = new LicenseState(_test, _t.Path, machineHash: "pc");

        // A name that does not match the key is refused before the server is asked.
        var wrong = (await Assert.ThrowsAsync<LicenseProblem>(() => lic.ActivateAsync(Key(), "Bob"))).Notice;
        Assert.Equal("The name doesn't match", wrong.Title);
        // With the matching name the server is asked. Its refusal becomes a BadKey notice whose
        // message is the server's own error text, and nothing is kept.
        var n = (await Assert.ThrowsAsync<LicenseProblem>(() => lic.ActivateAsync(Key(), "Ann"))).Notice;
        Assert.Equal((NoticeKind.BadKey, RefusingLicenseServer.Error), (n.Kind, n.Message));
        Assert.False(lic.IsLicensed || LicenceFilesLeft);
    }

    [Fact]
    public async Task Release_RefusedByServer_StillFreesThisComputer()
    {
        Serve();
        var lic = Licensed();

        // The server refuses the release, yet the key and receipt are removed, and a new state
        // built from the same folder starts unlicensed.
        var s = await lic.ReleaseAsync();
        Assert.Equal((false, "This computer was released. You can now use the license on your other computer."), (s.Licensed, s.Message));
        Assert.False(LicenceFilesLeft);
        Assert.False(new LicenseState(_test, _t.Path, machineHash: "pc").IsLicensed);
    }

    [Fact]
    public async Task CheckIn_RefusedByServer_LocksAndSaysWhy()
    {
        Serve();
        var lic = Licensed();

        // A refused check-in returns a notice instead of throwing, and drops the licence and its
        // files at once.
        Assert.Equal(NoticeKind.BadKey, (await lic.CheckInAsync())!.Kind);
        Assert.False(lic.IsLicensed || lic.ExtrasAvailable || LicenceFilesLeft);
    }

    [Fact]
    public async Task UnreachableServer_GivesOfflineNotice_AndKeepsARegisteredCopy()
    {
        Environment.SetEnvironmentVariable(UrlVariable, $"http://127.0.0.1:{FreePort()}/license/api.php");
        // A separate subfolder keeps this copy apart from the files that Licensed writes next.
        var fresh = new LicenseState(_test, Directory.CreateDirectory(Path.Combine(_t.Path, "fresh")).FullName, machineHash: "pc");
        Assert.Equal(NoticeKind.Offline, (await Assert.ThrowsAsync<LicenseProblem>(() => fresh.ActivateAsync(Key(), "Ann"))).Notice.Kind);

        var lic = Licensed();
        // An unreachable server does not lock a registered copy: check-in returns null, and
        // release throws Offline but keeps the licence and its files, unlike the refused release
        // above.
        Assert.Null(await lic.CheckInAsync());
        Assert.Equal(NoticeKind.Offline, (await Assert.ThrowsAsync<LicenseProblem>(lic.ReleaseAsync)).Notice.Kind);
        Assert.True(lic.IsLicensed && LicenceFilesLeft);
    }

    [Fact]
    public async Task FactsPackage_RefusedWithoutLicence()
    {
        Serve();
        File.WriteAllText(Path.Combine(_t.Path, "license.key"), Key());

        // With a key but no receipt, GetInfoAsync gives null on refusal, while DownloadAsync
        // throws an ActivationException carrying the server's code and error text.
        Assert.Null(await PackageClient.GetInfoAsync(_test, _t.Path, "1.0.0"));
        var ex = await Assert.ThrowsAsync<ActivationException>(() => PackageClient.DownloadAsync(_test, _t.Path, "1.0.0"));
        Assert.Equal((RefusingLicenseServer.Code, RefusingLicenseServer.Error), (ex.Code, ex.Message));
    }
}
