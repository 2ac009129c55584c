namespace Headliner.Core.Licensing;

/// <summary>Version, file count and notes of a package.</summary>
public sealed record PackageInfo(string PackVersion, int Count, string Notes);
