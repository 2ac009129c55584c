using System.Security.Cryptography;
using Headliner.Core.Licensing;

namespace Headliner.Tests;

public class LicensingTests
{
    static readonly LicenseProduct Product = LicenseProduct.HeadlinerKaraoke;

    /// <summary>A key in the right shape but signed with a throwaway key pair, so it must never verify.</summary>
    static string Forged(string name = "Ann")
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return LicenseKeys.Sign(Product, new LicensePayload { Id = "L1", Name = name }, k);
    }

    [Fact]
    public async Task KeyThatDoesNotVerifyIsRefused_AndTrialStopsAfterFiveSongs()
    {
        using var t = new TempDir();
        var lic = new LicenseState(Product, t.Path, machineHash: "pc");
        Assert.True(lic.Enforced);

        var ex = await Assert.ThrowsAsync<LicenseProblem>(() => lic.ActivateAsync(Forged(), "Ann"));
        Assert.Equal(NoticeKind.BadKey, ex.Notice.Kind);
        Assert.False(lic.IsLicensed);
        Assert.False(File.Exists(Path.Combine(t.Path, "license.key")));

        Assert.All(Enumerable.Range(0, 5), n => Assert.True(lic.TrialAllowsSong(n)));
        Assert.False(lic.TrialAllowsSong(5));
        Assert.False(lic.TrialAllowsSong(6));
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
        if (key == "forged") key = forged[..30] + "\n  " + forged[30..];
        Assert.Null(LicenseKeys.Verify(Product, key, pub, out var why));
        Assert.Contains(reason, why);
    }

    [Fact]
    public async Task StoredKeyWithoutValidSignatureStartsUnlicensed()
    {
        using var t = new TempDir();
        File.WriteAllText(Path.Combine(t.Path, "license.key"), Forged());
        File.WriteAllText(Path.Combine(t.Path, "license.receipt"), "a.b");
        var lic = new LicenseState(Product, t.Path, machineHash: "pc");

        Assert.False(lic.IsLicensed || lic.ExtrasAvailable);
        Assert.Equal(0, lic.GraceDaysLeft);
        var s = lic.Status();
        Assert.Equal((false, true, "Trial: up to 5 songs each time Headliner Karaoke is opened."), (s.Licensed, s.Enforced, s.Message));
        Assert.Null(await lic.CheckInAsync());
        Assert.Equal(NoticeKind.Other, (await Assert.ThrowsAsync<LicenseProblem>(lic.ReleaseAsync)).Notice.Kind);
        Assert.Null(LicenseKeys.LoadPublic(""));
    }

    [Fact]
    public void Explain_TurnsServerCodesIntoNotices()
    {
        using var t = new TempDir();
        var lic = new LicenseState(Product, t.Path, machineHash: "pc");
        var seat = lic.Explain(new ActivationException("seat_in_use", "busy", "FRONT-PC"));
        Assert.Equal((NoticeKind.SeatInUse, "FRONT-PC"), (seat.Kind, seat.OtherComputer));
        Assert.Contains("on the computer named FRONT-PC", seat.Message);
        Assert.Contains("on your other computer", lic.Explain(new ActivationException("seat_in_use", "busy")).Message);
        Assert.Equal([NoticeKind.Offline, NoticeKind.ComputerLimit, NoticeKind.Cancelled, NoticeKind.Expired, NoticeKind.BadKey, NoticeKind.Other],
            new[] { "offline", "limit", "revoked", "expired", "bad_key", "server" }.Select(c => lic.Explain(new ActivationException(c, "m")).Kind));
    }
}
