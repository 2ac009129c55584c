namespace Headliner.Core.Licensing;

/// <summary>Licensing state a wrapper app can show and act on.</summary>
public sealed record LicenseStatus(
    bool Licensed,
    bool Enforced,
    string Name,
    string Email,
    string Kind,
    string Message,
    string BuyUrl,
    int TrialSongsPerRun,
    bool CanRelease);
