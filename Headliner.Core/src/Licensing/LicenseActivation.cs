namespace Headliner.Core.Licensing;

/// <summary>What the app says about your licence.</summary>
public sealed record LicenseNotice(NoticeKind Kind, string Title, string Message, string OtherComputer = "");
