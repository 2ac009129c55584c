namespace Headliner.Core.Media;

/// <summary>Something is wrong with a song package.
/// The message says what, written so the host can show it directly.</summary>
public sealed class SongPackageException : Exception
{
    /// <summary>
    /// The message should be readable by the user, since Begin returns it as the error.
    /// </summary>
    public SongPackageException(string message) : base(message) { }
}
