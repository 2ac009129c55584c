namespace Headliner.Core.Singers;

/// <summary>CRUD + search for singers.</summary>
public interface ISingerRepository
{
    /// <summary>Find by case-insensitive name or create. Returns (singer, created).</summary>
    (Singer Singer, bool Created) GetOrCreate(string name, DateTime? nowUtc = null);

    Singer? FindByName(string name);

    Singer? Get(long id);

    IReadOnlyList<Singer> Autocomplete(string text, int limit = 10);

    /// <summary>Stamps have_been (machine-local; never read back) and last_seen.</summary>
    void MarkShowedUp(long singerId, DateTime nowUtc);

    /// <summary>Alias-preserving rename: the old name becomes an alias; a rename onto
    /// another singer's name is a merge.</summary>
    void Rename(long singerId, string newName);

    void Update(long singerId, string? shortLabel, string? notes, string? tags);

    /// <summary>Merges the duplicate into the target in one transaction; see <see cref="SingerMerge"/>.</summary>
    void Merge(long targetId, long duplicateId);

    /// <summary>Matches a singer by name or any known alias (case-insensitive).</summary>
    Singer? FindByNameOrAlias(string name);

    /// <summary>Remembers an alternate spelling for a singer.</summary>
    void AddAlias(long singerId, string alias);

    IReadOnlyList<string> Aliases(long singerId);

    /// <summary>Deletes a singer (history cascades).</summary>
    void Delete(long singerId);

    SingerSummary GetSummary(long singerId);

    IReadOnlyList<SingerSummary> BrowseAll();
}
