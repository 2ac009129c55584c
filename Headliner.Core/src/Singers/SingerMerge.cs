namespace Headliner.Core.Singers;

public sealed record MergeResult(int Moved, int DroppedDuplicates);

public static class SingerMerge
{
    /// <summary>
    /// The key ignores case and surrounding spaces. The catalog reference wins over the file path
    /// when present. For example, Artist "Queen", Title " Bohemian Rhapsody " and path "A.mp3" with
    /// no reference give "queen|bohemian rhapsody|a.mp3".
    /// </summary>
    private static string KeyOf(HistoryEntry h) =>
        $"{h.Artist.Trim().ToLowerInvariant()}|{h.Title.Trim().ToLowerInvariant()}|"
        + (!string.IsNullOrWhiteSpace(h.CatalogRef) ? h.CatalogRef!.Trim().ToLowerInvariant() : (h.FilePath ?? "").Trim().ToLowerInvariant());

    /// <summary>Counts what a merge would do, without changing anything.</summary>
    public static MergeResult Preview(IHistoryRepository history, long targetId, long duplicateId)
    {
        var (carriedOver, redirects, _) = Plan(history, targetId, duplicateId);
        // Moved counts only carried-over survivors. DroppedDuplicates counts deletions from both
        // performers.
        return new MergeResult(carriedOver.Count, redirects.Count);
    }

    /// <summary>
    /// Builds the set of changes, without changing anything — the entries carried over
    /// (<c>carriedOver</c>), the entries to fold into a surviving copy of the same song
    /// (<c>redirects</c>), and each redirected entry's surviving copy
    /// (<c>redirectOwner</c>).
    /// </summary>
    /// <remarks>
    /// <see cref="Run"/> moves each redirected entry's performances onto its surviving
    /// copy and then deletes the redirected entry.
    /// </remarks>
    private static (List<HistoryEntry> carriedOver, List<long> redirects, Dictionary<long, long> redirectOwner) Plan(
        IHistoryRepository history, long targetId, long duplicateId)
    {
        // Reads all and filters in memory. A per-performer query
        // would be cheaper at scale; the merge-preview's one-time cost is not the
        // place to optimise yet.
        var all = history.All();
        var targetEntries = all.Where(h => h.SingerId == targetId).ToList();
        var dupEntries = all.Where(h => h.SingerId == duplicateId).ToList();

        var bestTarget = new Dictionary<string, HistoryEntry>();
        foreach (var h in targetEntries)
        {
            var k = KeyOf(h);
            // The strict comparison keeps the first-seen entry when timestamps tie.
            if (!bestTarget.TryGetValue(k, out var cur) || h.PerformedUtc > cur.PerformedUtc)
                bestTarget[k] = h;
        }

        var redirects = new List<long>();
        var carriedOver = new List<HistoryEntry>();
        // losing copy id -> id of the copy that must survive, so callers can follow
        // a chain of redirects to its last survivor.
        var redirectOwner = new Dictionary<long, long>();
        foreach (var dupGroup in dupEntries.GroupBy(KeyOf))
        {
            // On ties, the survivor is whichever copy sorts first among equal timestamps.
            var latest = dupGroup.OrderByDescending(h => h.PerformedUtc).First();
            // Every copy besides the latest is redirected to it.
            foreach (var h in dupGroup)
                if (h.Id != latest.Id)
                {
                    redirects.Add(h.Id);
                    redirectOwner[h.Id] = latest.Id;
                }

            if (bestTarget.TryGetValue(dupGroup.Key, out var existing))
            {
                // On equal timestamps the target's copy survives and the duplicate's latest copy
                // is redirected to it.
                if (latest.PerformedUtc > existing.PerformedUtc)
                {
                    redirects.Add(existing.Id);
                    redirectOwner[existing.Id] = latest.Id;
                    carriedOver.Add(latest);
                }
                else
                {
                    redirects.Add(latest.Id);
                    redirectOwner[latest.Id] = existing.Id;
                }
            }
            else
            {
                carriedOver.Add(latest);
            }
        }

        // Older copies of the same song already on the target performer are folded
        // into the target's newest copy.
        foreach (var grp in targetEntries.GroupBy(KeyOf))
        {
            var newestFirst = grp.OrderByDescending(x => x.PerformedUtc).ToList();
            foreach (var h in newestFirst.Skip(1))
                if (!redirects.Contains(h.Id))
                {
                    redirects.Add(h.Id);
                    redirectOwner[h.Id] = NewestId(newestFirst);
                }
        }

        // Distinct removes repeated ids, so each entry is deleted once and counted once. The owner
        // map is returned as built.
        return (carriedOver, redirects.Distinct().ToList(), redirectOwner);

        // The newest copy of the group, which the older copies are redirected to.
        static long NewestId(List<HistoryEntry> copiesSortedNewestFirst) =>
            copiesSortedNewestFirst[0].Id;
    }

    public static MergeResult Run(ISingerRepository singers, IHistoryRepository history, long targetId, long duplicateId)
    {
        if (targetId == duplicateId)
            throw new ArgumentException("Cannot merge a performer into themselves.");
        var (carriedOver, redirects, redirectOwner) = Plan(history, targetId, duplicateId);
        // Each redirected entry's performances are absorbed by its surviving copy,
        // then the redirected entry is deleted.
        var redirectSet = redirects.ToHashSet();
        foreach (var id in redirects)
        {
            // Walk the redirectOwner chain until it reaches a copy that is not itself
            // redirected. Bounded to a few steps so it can never loop forever even on
            // pathological data.
            long owner = id;
            int guard = 0;
            do
            {
                if (!redirectOwner.TryGetValue(owner, out var next))
                    break;
                // At most eight hops are followed before the walk stops. If it stops early, the
                // owner may still be redirected, and the check below then skips the absorb.
                if (guard++ >= 8)
                    break;
                owner = next;
            } while (redirectSet.Contains(owner));
            // Performances move only when the chain ends at a copy that is not itself redirected.
            // Otherwise the entry is deleted without moving anything.
            if (owner != id && !redirectSet.Contains(owner))
                history.AbsorbPerformances(id, owner);
            history.Delete(id);
        }
        // The performer merge runs only after every redirected entry is handled, so a throw
        // partway leaves the performers unmerged.
        singers.Merge(targetId, duplicateId);
        return new MergeResult(carriedOver.Count, redirects.Count);
    }
}
