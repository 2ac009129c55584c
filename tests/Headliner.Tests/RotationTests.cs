/*
 * Runs RotationEngine against SQLite singer and history repositories in a temporary database,
 * checking how the order of singers changes as songs are queued, sung, stopped and cancelled.
 * Night builds three singers holding two, one and no songs. Sing performs a singer's next song by
 * calling Go and then Finish. Order reads the rotation as a comma-joined list of names. Engines
 * built with another night id share the same repositories, so history from one night is seen by
 * the next. The last test parses scroller text into coloured segments.
 */
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;

namespace Headliner.Tests;

public sealed class RotationTests : IDisposable
{
    readonly TempDir _t = new();
    readonly HeadlinerDb _db;
    readonly SqliteSingerRepository _singers;
    readonly SqliteHistoryRepository _history;

    public RotationTests()
    {
        _db = _t.Db();
        _singers = new SqliteSingerRepository(_db);
        _history = new SqliteHistoryRepository(_db);
    }

    public void Dispose() { _db.Dispose(); _t.Dispose(); }

    RotationEngine Engine(string night = "2026-12-13") => new(_singers, _history, night, "The Bar");

    static SongRef Song(string title) => new("Artist", title, "SC001-01", "/songs/" + title + ".zip");

    /// <summary>Ann (two songs), Bob (one), Cy (none).</summary>
    static (RotationEngine E, long Ann, long Bob, long Cy) Night(RotationEngine e)
    {
        long ann = e.AddSinger("Ann").SingerId, bob = e.AddSinger("Bob").SingerId, cy = e.AddSinger("Cy").SingerId;
        e.Enqueue(ann, Song("One")); e.Enqueue(ann, Song("Two")); e.Enqueue(bob, Song("Three"));
        return (e, ann, bob, cy);
    }

    static string Order(RotationEngine e) => string.Join(",", e.Singers.Select(s => s.Name));

    static FinishResult Sing(RotationEngine e, long id, FinishKind kind = FinishKind.Completed, int secs = 200)
    {
        e.Go([id], e.Require(id).NextSong!.Id);
        return e.Finish(kind, secs);
    }

    [Fact]
    public void AddQueueGoFinish_RecordsHistoryAndRotates()
    {
        var (e, ann, _, _) = Night(Engine());
        // A name differing only in case and surrounding spaces returns the existing singer instead
        // of adding another.
        Assert.Same(e.AddSinger(" ann "), e.Singers[0]);
        Assert.Equal("Ann", e.UpNext!.Name);

        var p = e.Go([ann], e.Singers[0].Queue[0].Id);
        Assert.Equal("One", p.Song.Title);
        Assert.Equal("Bob", e.UpNext!.Name);
        var r = e.Finish(FinishKind.Completed, 200);

        Assert.True(r.Saved);
        Assert.False(r.NeedsAfterSongChoice);
        Assert.Null(e.Current);
        // Up next advanced when the song started; after it ends, the default rule sends the
        // singer, who still has a song, to the bottom.
        Assert.Equal("Bob,Cy,Ann", Order(e));
        var ar = e.Require(ann);
        Assert.Equal((true, 1, "Two"), (ar.SungTonight, ar.SongsTonight, ar.Queue.Single().Song.Title));
        var h = Assert.Single(_history.ForSinger(ann));
        Assert.Equal(("One", "2026-12-13", "The Bar", 200), (h.Title, h.NightId, h.Venue, h.SecondsPlayed));
    }

    /// <summary>
    /// Auto depends on what is left. The two-song singer still has a song and goes to the bottom,
    /// while the one-song singer has none and is removed. Delete removes a singer even with songs
    /// waiting.
    /// </summary>
    [Theory]
    [InlineData(AfterSongRule.Stay, "Ann", "Ann,Bob,Cy")]
    [InlineData(AfterSongRule.Delete, "Ann", "Bob,Cy")]
    [InlineData(AfterSongRule.Auto, "Ann", "Bob,Cy,Ann")]
    [InlineData(AfterSongRule.Auto, "Bob", "Ann,Cy")]
    public void AfterSongRules(AfterSongRule rule, string singer, string order)
    {
        var (e, _, _, _) = Night(Engine());
        e.Rule = rule;
        var r = Sing(e, e.Singers.Single(s => s.Name == singer).SingerId);
        Assert.False(r.NeedsAfterSongChoice);
        Assert.Equal(order, Order(e));
    }

    [Fact]
    public void SelectRule_WaitsForTheHostsChoice()
    {
        var (e, ann, bob, _) = Night(Engine());
        e.Rule = AfterSongRule.Select;
        Assert.Throws<InvalidOperationException>(() => e.ResolveAfterSong(AfterSongRule.Rotate));

        var r = Sing(e, ann);
        // Under Select the song is saved but the order waits. Until the host picks a rule,
        // starting another singer and NewShow are refused, and Select itself is not an accepted
        // answer.
        Assert.True(r.Saved && r.NeedsAfterSongChoice && e.AwaitingAfterSongChoice);
        Assert.Equal("Ann,Bob,Cy", Order(e));
        Assert.Throws<InvalidOperationException>(() => e.Go([bob], e.Require(bob).Queue[0].Id));
        Assert.False(e.NewShow());
        Assert.Throws<ArgumentException>(() => e.ResolveAfterSong(AfterSongRule.Select));

        e.ResolveAfterSong(AfterSongRule.Delete);
        Assert.False(e.AwaitingAfterSongChoice);
        Assert.Equal("Bob,Cy", Order(e));
    }

    [Fact]
    public void StopCancelAndMisuse()
    {
        var (e, ann, bob, _) = Night(Engine());
        e.MinimumPlaySeconds = 60;
        // With a 60-second minimum, a stop at 59 seconds is not saved and leaves both the order
        // and the queued song alone, while 60 seconds is saved, so the limit is inclusive.
        Assert.False(Sing(e, ann, FinishKind.Stopped, 59).Saved);
        Assert.Equal("Ann,Bob,Cy", Order(e));
        Assert.Equal(2, e.Require(ann).PendingCount);
        Assert.True(Sing(e, ann, FinishKind.Stopped, 60).Saved);

        // A cancel is not saved. By default the singer keeps the top spot; with CancelKeepsTurn
        // off they go to the bottom.
        Assert.False(Sing(e, bob, FinishKind.Cancelled).Saved);
        Assert.Equal("Bob,Cy,Ann", Order(e));
        e.CancelKeepsTurn = false;
        Sing(e, bob, FinishKind.Cancelled);
        Assert.Equal("Cy,Ann,Bob", Order(e));
        Assert.Single(_history.All());

        // Finishing with nothing playing or going with an unknown song id throws. Once a song is
        // playing, ad-hoc songs are refused, and removing, moving or a new show return false.
        Assert.Throws<InvalidOperationException>(() => e.Go([ann], Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() => e.Finish(FinishKind.Completed, 1));
        e.Go([ann], e.Require(ann).Queue[0].Id);
        Assert.Throws<InvalidOperationException>(() => e.GoAdHoc([bob], Song("X")));
        Assert.False(e.RemoveSinger(ann));
        Assert.False(e.MoveSingerToBottom(ann));
        Assert.False(e.NewShow());
        Assert.Throws<InvalidOperationException>(() => e.Require(12345));
    }

    [Fact]
    public void LockedQueueKeepsSungSongsUntilUnlocked()
    {
        var (e, ann, _, _) = Night(Engine());
        e.Rule = AfterSongRule.Stay;
        Assert.True(e.ToggleLockQueue(ann));
        Sing(e, ann);
        var a = e.Require(ann);
        // A locked queue keeps the sung entry: two entries remain but one is pending. Unlocking
        // drops the sung entry.
        Assert.Equal((2, 1, "Two"), (a.Queue.Count, a.PendingCount, a.NextSong!.Song.Title));
        Assert.False(e.ToggleLockQueue(ann));
        Assert.Single(a.Queue);
    }

    [Fact]
    public void DuetCreditsEverySingerAndTheMarkerCountsRounds()
    {
        var (e, ann, bob, cy) = Night(Engine());
        // The marker starts on the first singer added. Their first song leaves Round at 1, and
        // their next, here as a duet partner, raises it to 2.
        Assert.Equal(ann, e.RoundBreakSingerId);
        Sing(e, ann);
        Assert.Equal(1, e.Round);
        e.Go([bob, ann], e.Require(bob).Queue[0].Id);
        e.Finish(FinishKind.Completed, 100);
        Assert.Equal(2, e.Round);
        // A duet writes one history row per singer, linked by the same DuetGroup.
        var group = _history.ForSinger(bob).Single().DuetGroup;
        Assert.NotNull(group);
        Assert.Contains(_history.ForSinger(ann), h => h.DuetGroup == group);

        // Removing the marker singer passes the marker on rather than clearing it. NewShow empties
        // the list, resets Round to 1 and sets the marker to null.
        Assert.True(e.RemoveSinger(ann));
        Assert.Equal(cy, e.RoundBreakSingerId);
        Assert.True(e.NewShow());
        Assert.Equal((0, 1, (long?)null), (e.Singers.Count, e.Round, e.RoundBreakSingerId));
    }

    [Fact]
    public void NewSingerBreakPoint_HoldsNewcomersBackUntilEnoughJoin()
    {
        var (e, ann, _, _) = Night(Engine());
        e.Rule = AfterSongRule.Stay;
        Sing(e, ann);
        e.BreakPointNewSingers = 3;
        // After one song, the two singers who have not sung are held back while fewer than 3
        // newcomers are waiting, and shown once the break point is 2. With Round at 2, the break
        // point of 3 no longer hides them.
        Assert.Equal("Ann", string.Join(",", e.AudienceRotation().Select(s => s.Name)));
        e.BreakPointNewSingers = 2;
        Assert.Equal(3, e.AudienceRotation().Count);
        e.BreakPointNewSingers = 3;
        e.Round = 2;
        Assert.Equal(3, e.AudienceRotation().Count);

        // Next night: Ann has sung before, Dee never has.
        var next = Engine("2026-12-14");
        next.AddSinger("Ann"); next.AddSinger("Dee");
        // A singer with history from an earlier night is only new tonight, while one with no
        // history is first time ever.
        Assert.Equal([NewSingerMarker.NewTonight, NewSingerMarker.FirstTimeEver], next.Singers.Select(s => s.Marker));
    }

    [Fact]
    public void SpreadNewSingersAndWaitingEstimates()
    {
        var e = Engine();
        // Gives two of the names history from an earlier night, so among the four added only x and
        // y have never sung.
        foreach (var n in new[] { "Ann", "Bob" }) _history.RecordCompleted([_singers.GetOrCreate(n).Singer.Id], "old", null, DateTime.UtcNow, Song("Old"), 0, 100, 100);
        foreach (var n in new[] { "Ann", "x", "Bob", "y" }) e.AddSinger(n);
        var spread = e.PreviewSpreadNewSingers(2);
        // Spreading with 2 moves the returning singers ahead of the newcomers. ApplyOrder rejects
        // a list that leaves a singer out.
        Assert.Equal("Ann,Bob,x,y", string.Join(",", spread.Select(s => s.Name)));
        e.ApplyOrder(spread);
        Assert.Throws<ArgumentException>(() => e.ApplyOrder(spread.Take(3).ToList()));

        e.AverageSongSeconds = 100;
        // With 100-second songs, three singers ahead give 300 seconds; switching one off leaves
        // two, or 200.
        Assert.Equal(300, e.EstimatedSecondsToStage(3, 0));
        e.ToggleActive(e.Singers[1].SingerId);
        Assert.Equal(200, e.EstimatedSecondsToStage(3, 0));
        e.Enqueue(e.Singers[0].SingerId, Song("S"));
        e.Rule = AfterSongRule.Stay;
        Sing(e, e.Singers[0].SingerId, secs: 221);
        e.GoAdHoc([e.Singers[0].SingerId], Song("T"));
        e.Finish(FinishKind.Completed, 200);
        // The dynamic average uses the two songs played here, 221 and 200 seconds, giving 210 with
        // the half dropped. With it off, the fixed 100 applies.
        Assert.Equal(210, e.EffectiveAverageSeconds);
        e.DynamicAverage = false;
        Assert.Equal(100, e.EffectiveAverageSeconds);
    }

    [Fact]
    public void ExportAndImportState_RestoresTheNight()
    {
        var (e, ann, bob, _) = Night(Engine());
        e.Rule = AfterSongRule.Auto; e.BreakPointNewSingers = 2; e.MinimumPlaySeconds = 30;
        e.ToggleLockQueue(bob);
        Sing(e, ann);
        e.ToggleActive(bob);
        var json = e.ExportState();

        var back = Engine();
        back.ImportState(json);
        // Importing into a new engine must reproduce the identical JSON, along with the order,
        // settings, flags and queue ids.
        Assert.Equal(json, back.ExportState());
        Assert.Equal("Bob,Cy,Ann", Order(back));
        Assert.Equal((AfterSongRule.Auto, 2, 30, 200), (back.Rule, back.BreakPointNewSingers, back.MinimumPlaySeconds, back.EffectiveAverageSeconds));
        var b = back.Require(bob);
        Assert.Equal((false, true, e.Require(bob).Queue[0].Id), (b.Active, b.LockQueue, b.Queue[0].Id));
        // The marker sang before the export, so their next song counts a round.
        Sing(back, ann);
        Assert.Equal(2, back.Round);
        Assert.Throws<ArgumentException>(() => back.ImportState(json.Replace("\"Auto\"", "\"Sometimes\"")));
    }

    [Fact]
    public void ScrollerText_SubstitutesSongAndSwitchesColours()
    {
        // <1> and <2> switch the colour index, which starts at 0. T% and A% become the title and
        // artist, and other tags such as <x> and <12> stay as text.
        var segs = ScrollerText.Parse("Now: <1>T%<2> by A%<x> <12>", "Lola", "The Kinks");
        Assert.Equal([new ScrollSeg("Now: ", 0), new ScrollSeg("Lola", 1), new ScrollSeg(" by The Kinks<x> <12>", 2)], segs);
        // Segments left empty by back-to-back switches are dropped, and empty input gives no
        // segments.
        Assert.Equal([new ScrollSeg("x", 2)], ScrollerText.Parse("<1><2>x"));
        Assert.Empty(ScrollerText.Parse(""));
    }
}
