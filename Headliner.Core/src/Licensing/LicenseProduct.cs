namespace Headliner.Core.Licensing;

/// <summary>
/// Keys, server and shop for one app. Signing uses a key pair per product, the public key is the
/// long string further down.
/// </summary>
public sealed record LicenseProduct(
    string Slug,
    string DisplayName,
    string KeyPrefix,
    string PublicKey,
    string ActivationPublicKey,
    string ActivationUrl,
    string BuyUrl,
    int MaxComputers = 2,
    int TrialSongsPerRun = 5)
{
    /// <summary>Licensing only switches on once this app's public keys are filled in. Until then nobody is ever asked to pay.</summary>
    public bool Configured => PublicKey.Length > 0 && ActivationPublicKey.Length > 0;

    /// <summary>
    /// Prefixes differ per product, and each product has its own signing and activation keys, so
    /// one app's key is not accepted by the other.
    /// </summary>
    public static readonly LicenseProduct HeadlinerKaraoke = new(
        Slug: "headliner-karaoke",
        DisplayName: "Headliner Karaoke",
        KeyPrefix: "HLK1-",
        PublicKey: "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE30WOxnXL+2enykDht8XM11GhaT9nZF3lgNhY3TCFJeQgC17LsprT3ctQ+6P0rYLJ5upHaqzPuwM/8qRdKJAZTw==",
        ActivationPublicKey: "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqRhEVh62jvG8Uys3ffF0RKRAA9ar6A8JpXlYMgAGUXJGIPPNdfHLKSOY5N/sllqHrXwxG3pbCBHDta5mM1P+Ig==",
        ActivationUrl: "https://license.example/license/api.php",
        BuyUrl: "https://buy.stripe.com/PAYMENT_LINK_ID_1",
        MaxComputers: 2,
        TrialSongsPerRun: 5
    );

    public static readonly LicenseProduct BackstageFacts = new(
        Slug: "backstage-facts",
        DisplayName: "Backstage Facts",
        KeyPrefix: "HLB1-",
        PublicKey: "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2VFmsKMy1KTJuFotl8e1KsG26up/Xspp1lC0IZirY3iZBDaXawaDfqn2dWcsBnMTcCUvYA+78iELTTYZh+fb+A==",
        ActivationPublicKey: "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvyvQA9T7Ats24QrLgxSj6OqCb7uoo4vdsWo6WiLrQcxOhKzHRhFluDCD2EFyQ5H3XaAEKaOpmeEWAC6TlC4ivA==",
        ActivationUrl: "https://license.example/license/api.php",
        BuyUrl: "https://buy.stripe.com/PAYMENT_LINK_ID_2",
        MaxComputers: 2,
        TrialSongsPerRun: int.MaxValue  // no trial cap
    );
}
