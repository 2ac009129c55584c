namespace Headliner.Core.Catalog;

/// <summary>
/// How an import treats a song it already holds: Skip, the default, keeps the first copy;
/// Keep stores the later copy as well.
/// </summary>
public enum DuplicateMode
{
    Skip,
    Keep,
}
