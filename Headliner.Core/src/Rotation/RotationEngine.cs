/*
 * Holds the rotation engine's shared state and the singer-level operations on it: the ordered
 * rotation list, the learned song lengths, the round marker and the after-song settings. Singers
 * enter through AddSinger, which gets or creates the stored singer record and records whether they
 * have sung before. Reordering, activation, the audience view and the timing average all read or
 * rewrite the same _rotation list that the queue and performance methods use.
 */
using Headliner.Core.Singers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Headliner.Core.Rotation;

public sealed partial class RotationEngine
{
    private readonly ISingerRepository _singers;
    private readonly IHistoryRepository _history;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Set only while the Select rule waits for the host's answer; it blocks new songs and NewShow.
    /// </summary>
    private IReadOnlyList<long>? _pendingChoice;
    /// <summary>
    /// Tells Begin whether the round-marker singer has already started a song this round.
    /// </summary>
    private bool _roundSingerSeen;
    private readonly List<RotationSinger> _rotation = new();
    /// <summary>
    /// Seconds played in each saved performance, the samples for the learned average.
    /// </summary>
    private readonly List<int> _countedSeconds = new();

    public AfterSongRule Rule { get; set; } = AfterSongRule.Rotate;
    public bool CancelKeepsTurn { get; set; } = true;

    // Manual override used only until a song has been learned. Once one song
    // has completed, the real average takes over automatically.
    public int AverageSongSeconds { get; set; } = 210;
    public bool DynamicAverage { get; set; } = true;
    public int Round { get; set; } = 1;

    public RotationEngine(ISingerRepository singers, IHistoryRepository history, string nightId, string? venue = null, Func<DateTime>? clock = null)
    {
        _singers = singers; _history = history; NightId = nightId; Venue = venue;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string NightId { get; } public string? Venue { get; }
    public int MinimumPlaySeconds { get; set; }
    public int BreakPointNewSingers { get; set; }
    public long? RoundBreakSingerId { get; set; }

    public IReadOnlyList<RotationSinger> Singers => _rotation;
    public Performance? Current { get; private set; }
    public bool AwaitingAfterSongChoice => _pendingChoice is not null;

    public void ResetLearnedAverage() => _countedSeconds.Clear();

    public IReadOnlyList<RotationSinger> AudienceRotation()
    {
        // Inactive singers are hidden unless they are on stage.
        var singers = _rotation.Where(s => s.Active || (Current?.SingerIds.Contains(s.SingerId) ?? false)).ToList();
        // From round 2 on, or with no break point, everyone is shown. In round 1, unsung singers
        // stay hidden until their number reaches BreakPointNewSingers. With a break point of 3 and
        // two unsung singers, only those who have sung and those on stage are listed.
        if (BreakPointNewSingers <= 0 || Round > 1) return singers;
        if (singers.Count(s => !s.SungTonight) >= BreakPointNewSingers) return singers;

        return singers.Where(s => s.SungTonight || (Current?.SingerIds.Contains(s.SingerId) ?? false)).ToList();
    }

    /// <summary>
    /// Learned samples win when DynamicAverage is on. Math.Round rounds halves to even, so samples
    /// of 200 and 241 average 220.5 and give 220.
    /// </summary>
    public int EffectiveAverageSeconds =>
        DynamicAverage && _countedSeconds.Count > 0
            ? (int)Math.Round(_countedSeconds.Average())
            : AverageSongSeconds;

    /// <summary>
    /// The first active singer not already on stage.
    /// </summary>
    public RotationSinger? UpNext =>
        _rotation.FirstOrDefault(s => s.Active && (Current is null || !Current.SingerIds.Contains(s.SingerId)));

    /// <summary>
    /// Adding a name creates the singer record immediately, which snapshots
    /// whether they have ever sung before from real history right now.
    /// </summary>
    public RotationSinger AddSinger(string name)
    {
        // A singer already in the rotation returns early, so MarkShowedUp runs once; the summary
        // is read before it.
        var (s, _) = _singers.GetOrCreate(name, _clock());
        var existing = _rotation.FirstOrDefault(r => r.SingerId == s.Id);
        if (existing is not null) return existing; // already in tonight's rotation
        var summary = _singers.GetSummary(s.Id);
        _singers.MarkShowedUp(s.Id, _clock());
        var row = new RotationSinger
        {
            SingerId = s.Id,
            Name = s.Name,
            NeverSungBefore = summary.TotalSongs == 0,
            AddedUtc = _clock(),
        };
        _rotation.Add(row);
        // The first singer added becomes the round marker if none is set.
        RoundBreakSingerId ??= row.SingerId;
        return row;
    }

    public void MoveSinger(int from, int to)
    {
        if (from < 0 || from >= _rotation.Count) throw new ArgumentOutOfRangeException(nameof(from));
        // from must be valid; to is clamped, so with 5 singers, to = 9 moves the singer to the
        // end.
        to = Math.Clamp(to, 0, _rotation.Count - 1);
        var s = _rotation[from];
        _rotation.RemoveAt(from);
        _rotation.Insert(to, s);
    }

    public void SetRoundMarker(long singerId)
    {
        Require(singerId);
        if (RoundBreakSingerId == singerId) return;
        RoundBreakSingerId = singerId;
        // Once someone has sung or a song is playing, the new marker's next start counts as a new
        // round; before any singing, that start only opens round 1.
        _roundSingerSeen = Current is not null || _rotation.Any(s => s.SungTonight);
    }

    public bool MoveSingerToBottom(long singerId)
    {
        if (Current?.SingerIds.Contains(singerId) == true) return false;
        var s = _rotation.FirstOrDefault(x => x.SingerId == singerId);
        if (s is null) return false;
        _rotation.Remove(s);
        _rotation.Add(s);
        return true;
    }

    /// <summary>Leave or rejoin the rotation without removing the singer.</summary>
    public bool ToggleActive(long singerId)
    {
        var s = Require(singerId);
        s.Active = !s.Active;
        return s.Active;
    }

    /// <summary>
    /// Start a new scoreboard/rotation for tonight. Only allowed between songs.
    /// Singer identity remains in the database; this only clears tonight's board.
    /// </summary>
    public bool NewShow()
    {
        // Refused while a song is on stage or a choice is pending. Settings such as Rule and
        // AverageSongSeconds are kept.
        if (Current is not null || _pendingChoice is not null) return false;
        _rotation.Clear();
        Round = 1;
        RoundBreakSingerId = null;
        _roundSingerSeen = false;
        _countedSeconds.Clear();
        return true;
    }

}
