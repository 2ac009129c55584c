namespace Headliner.Host;

/// <summary>A celebration a singer can carry: its icon (drawn by CelebrationArt) and the ticker greeting,
/// where {0} is the singer's first name.</summary>
public sealed record CelebrationKind(string Icon, string Greeting);

/// <summary>The celebrations the ticker knows, one per CelebrationArt icon.</summary>
public static class CelebrationKinds
{
    public static readonly IReadOnlyList<CelebrationKind> All = new CelebrationKind[]
    {
        new("🎂", "Happy Birthday, {0}!"),
        new("💍", "Congratulations on the engagement, {0}!"),
        new("🎓", "Congratulations, graduate {0}!"),
        new("🌴", "Happy Retirement, {0}!"),
        new("🎉", "Let's celebrate {0}!"),
        new("🎈", "Party time for {0}!"),
        new("🥳", "Make some noise for {0}!"),
        new("🍾", "Happy Anniversary, {0}!"),
        new("🎁", "Wishing {0} a wonderful day!"),
        new("🏆", "Three cheers for champion {0}!"),
        new("⭐", "Give it up for superstar {0}!"),
        new("❤", "We love you, {0}!"),
        new("👶", "Congratulations on the new baby, {0}!"),
        new("🎸", "Welcome to the stage, {0}!"),
    };

    /// <summary>The kind with this icon (with or without the emoji variation selector); null when none.</summary>
    public static CelebrationKind? Find(string? icon) =>
        All.FirstOrDefault(k => k.Icon == icon?.Replace("\uFE0F", ""));

    /// <summary>The first word of a singer's name, for the greeting.</summary>
    public static string FirstName(string name) =>
        name.Trim().Split(' ', 2)[0];
}
