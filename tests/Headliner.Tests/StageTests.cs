/*
 * Checks StagePlayer, which takes the engine's current performance, opens its song through
 * SongPackageLoader and drives an audio device. On Tick, Stop or Cancel it finishes the
 * performance with the engine, so history and rotation update. FakeAudio records each call in
 * order and loads only .mp3, so other audio types exercise the failure path. The fixture puts one
 * singer, an mp3 and a matching .cdg in a temporary folder, and a resolver maps song file names
 * into that folder.
 */
using System.IO.Compression;
using Headliner.Core.Media;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;

namespace Headliner.Tests;

/// <summary>Stands in for the sound device: remembers what it was told, plays nothing.</summary>
sealed class FakeAudio : IAudioPlayer
{
    public List<string> Calls { get; } = [];
    public string Extension = "";
    public int Channel;
    /// <summary>
    /// Anything but .mp3 throws with a not-supported message, which Begin is expected to report.
    /// Loading resets the position and the end flag.
    /// </summary>
    public void Load(byte[] audio, string extension) { if (extension != ".mp3") throw new NotSupportedException("Audio type " + extension + " is not supported yet"); Calls.Add("Load"); Extension = extension; Position = TimeSpan.Zero; HasEnded = false; }
    public void Play() => Calls.Add("Play");
    public void Pause() => Calls.Add("Pause");
    public void Resume() => Calls.Add("Resume");
    /// <summary>
    /// Records Fade or Stop so tests can tell a faded stop from a hard one.
    /// </summary>
    public void Stop(bool fade) => Calls.Add(fade ? "Fade" : "Stop");
    public TimeSpan Position { get; set; }
    /// <summary>
    /// Three minutes, the length that seeks are clamped against.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(3);
    public bool HasEnded { get; set; }
    public int KeyShift { get; set; }
    public int TempoPercent { get; set; }
    public void Seek(TimeSpan position) => Position = position;
    public void SetChannel(int mode) => Channel = mode;
}

public sealed class StageTests : IDisposable
{
    readonly TempDir _t = new();
    readonly HeadlinerDb _db;
    readonly SqliteHistoryRepository _history;
    readonly RotationEngine _engine;
    readonly FakeAudio _audio = new();
    readonly StagePlayer _stage;
    readonly long _ann;

    public StageTests()
    {
        _db = _t.Db();
        _history = new SqliteHistoryRepository(_db);
        _engine = new RotationEngine(new SqliteSingerRepository(_db), _history, "night");
        _stage = new StagePlayer(_engine, _audio, p => Path.Combine(_t.Path, p));
        _ann = _engine.AddSinger("Ann").SingerId;
        _t.File("Lola.mp3");
        _t.File("Lola.cdg", [.. CdgTests.ClutLow(0, 0xFFF), .. CdgTests.Preset(1)]);
    }

    public void Dispose() { _db.Dispose(); _t.Dispose(); }

    BeginResult Start(string file, int key = 0)
    {
        // Key shift 2 and tempo 90 are stored on the queue entry and reach the device through
        // Begin.
        var q = _engine.Enqueue(_ann, new SongRef("Kinks", "Lola", null, file), key, 90);
        _engine.Go([_ann], q.Id);
        return _stage.Begin();
    }

    [Fact]
    public void OpenPackages_ZipPairCdgBesideAudioAndVideo()
    {
        var zip = Path.Combine(_t.Path, "song.zip");
        // BGM.mp3 has no matching .cdg, while dir/Lola.MP3 and dir/lola.cdg match by name across
        // case. Their single bytes show which entries were read.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, b) in new[] { ("BGM.mp3", (byte)9), ("dir/Lola.MP3", (byte)1), ("dir/lola.cdg", (byte)2) })
                using (var s = z.CreateEntry(name).Open()) s.WriteByte(b);
        var p = SongPackageLoader.Open(zip);
        // The extension comes out lower case while the audio name keeps its case.
        Assert.Equal((PackageKind.CdgAudio, "Lola.MP3", ".mp3", (byte)1, (byte)2), (p.Kind, p.AudioName, p.AudioExtension, p.Audio[0], p.Cdg[0]));

        var pair = SongPackageLoader.Open(Path.Combine(_t.Path, "Lola.cdg"));
        Assert.Equal(("Lola.mp3", 3, 48), (pair.AudioName, pair.Audio.Length, pair.Cdg.Length));

        var video = SongPackageLoader.Open(_t.File("Clip.MKV"));
        Assert.Equal((PackageKind.Video, video.SourcePath), (video.Kind, video.VideoPath));
    }

    [Theory]
    [InlineData("notes.txt", "Not a playable")]
    [InlineData("solo.mp3", "No matching .cdg")]
    [InlineData("solo.cdg", "No matching audio")]
    [InlineData("audio.zip", "audio but no .cdg")]
    [InlineData("video.zip", "holds a video")]
    [InlineData("empty.zip", "no karaoke audio")]
    public void OpenPackages_RefusesWhatCannotPlay(string file, string message)
    {
        var path = Path.Combine(_t.Path, file);
        if (file.EndsWith(".zip"))
        {
            using var z = ZipFile.Open(path, ZipArchiveMode.Create);
            // empty.zip gets no entries; the other zips hold one empty entry.
            if (file != "empty.zip") z.CreateEntry(file == "audio.zip" ? "a.mp3" : "a.mp4");
        }
        else _t.File(file);
        var ex = Assert.Throws<SongPackageException>(() => SongPackageLoader.Open(path));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void BeginTickStopCancel_DriveTheAudioAndFinishWithTheEngine()
    {
        Assert.Equal(new BeginResult(true, null), Start("Lola.cdg", key: 2));
        Assert.Equal(["Load", "Play"], _audio.Calls);
        Assert.Equal((".mp3", 2, 90, StageState.Playing), (_audio.Extension, _audio.KeyShift, _audio.TempoPercent, _stage.State));

        _audio.Position = TimeSpan.FromSeconds(1);
        // The first frame after loading is marked Changed; a second Tick at the same position
        // brings nothing new.
        var f = _stage.Tick()!;
        Assert.True(f.Changed);
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, f.Rgba[..4]);
        Assert.False(_stage.Tick()!.Changed);

        _audio.Position = TimeSpan.FromSeconds(150); _audio.HasEnded = true;
        // Once the device reports the end, Tick finishes the song as Completed with the 150
        // seconds reached, then returns null while idle.
        Assert.NotNull(_stage.Tick());
        Assert.Equal((StageState.Idle, FinishKind.Completed, true), (_stage.State, _stage.LastFinishKind, _stage.LastFinish!.Saved));
        Assert.Equal(150, Assert.Single(_history.All()).SecondsPlayed);
        Assert.Null(_stage.Tick());

        Start("Lola.mp3");
        _audio.Position = TimeSpan.FromSeconds(30);
        Assert.True(_stage.Stop()!.Saved);
        Assert.Equal(("Fade", FinishKind.Stopped), (_audio.Calls[^1], _stage.LastFinishKind));
        // The stop at 30 seconds is saved into the same history row, now sung twice.
        Assert.Equal(2, _history.All().Single().TimesSung);

        Start("Lola.mp3");
        // Cancel stops without fading, is not saved and clears the engine's performance, so a
        // later Stop returns null.
        Assert.False(_stage.Cancel()!.Saved);
        Assert.Equal("Stop", _audio.Calls[^1]);
        Assert.Null(_engine.Current);
        Assert.Null(_stage.Stop());
    }

    [Fact]
    public void Begin_FailureEndsThePerformanceAndReportsWhy()
    {
        Assert.Throws<InvalidOperationException>(() => _stage.Begin());
        var r = Start("missing.zip");
        Assert.False(r.Started);
        Assert.Contains("File not found", r.Error);
        // A failed Begin ends the performance in the engine and leaves the stage idle, so the next
        // song can start.
        Assert.Null(_engine.Current);
        Assert.Equal(StageState.Idle, _stage.State);

        _t.File("clip.mp4");
        Assert.Contains("cannot play video", Start("clip.mp4").Error);
        // Neither failure reached the audio device.
        Assert.Empty(_audio.Calls);

        // audio the player cannot decode also ends the performance, so the next song can start
        _t.File("Tune.wav");
        _t.File("Tune.cdg");
        Assert.Contains("not supported", Start("Tune.cdg").Error);
        Assert.Null(_engine.Current);

        // A video player that throws leaves the next MP3+G song on its own audio and graphics.
        var stage = new StagePlayer(_engine, _audio, p => Path.Combine(_t.Path, p), new BrokenVideo());
        _engine.Go([_ann], _engine.Enqueue(_ann, new SongRef("Kinks", "Lola", null, "clip.mp4")).Id);
        // A throwing video player makes Begin throw instead of returning an error, so the test
        // finishes the performance itself.
        Assert.Throws<InvalidOperationException>(() => stage.Begin());
        _engine.Finish(FinishKind.Cancelled, 0);
        _engine.Go([_ann], _engine.Enqueue(_ann, new SongRef("Kinks", "Lola", null, "Lola.cdg")).Id);
        Assert.True(stage.Begin().Started);
        // The position comes from the audio, not from the 9 minutes the broken video player
        // reports.
        Assert.Equal(TimeSpan.Zero, stage.PlayPosition);
        Assert.NotNull(stage.Tick());
    }

    sealed class BrokenVideo : IVideoSongPlayer
    {
        public void Load(string path) { }
        public void Play() => throw new InvalidOperationException("The video engine is gone.");
        public void Pause() { }
        public void Resume() { }
        public void Stop(bool fade) { }
        public TimeSpan Position => TimeSpan.FromMinutes(9);
        public TimeSpan Duration => TimeSpan.Zero;
        public bool HasEnded => false;
        public string? Error => null;
        public int KeyShift { get; set; }
        public int TempoPercent { get; set; }
    }

    [Fact]
    public void Controls_ClampAndReachEngineAndDevice()
    {
        // Set before any song, 5 is clamped to 2 and reaches the device when the song begins.
        _stage.SetChannel(5);
        Start("Lola.mp3");
        Assert.Equal(2, _audio.Channel);
        Assert.Throws<InvalidOperationException>(() => _stage.Begin());

        _stage.SetKey(20); _stage.SetTempo(10);
        // Key 20 clamps to 12 and tempo 10 to 50, on both the device and the engine's current
        // performance.
        Assert.Equal((12, 12, 50, 50), (_audio.KeyShift, _engine.Current!.KeyShift, _audio.TempoPercent, _engine.Current.TempoPercent));
        _stage.Seek(TimeSpan.FromMinutes(9));
        // Nine minutes clamps to 0.3 seconds before the 3-minute duration, and a negative seek
        // becomes zero.
        Assert.Equal(TimeSpan.FromSeconds(179.7), _audio.Position);
        _stage.Seek(TimeSpan.FromSeconds(-5));
        Assert.Equal(TimeSpan.Zero, _audio.Position);

        // Resume while playing and a second Pause do nothing, so the device sees one Pause and one
        // Resume.
        _stage.Resume();
        _stage.Pause(); _stage.Pause();
        Assert.Equal(StageState.Paused, _stage.State);
        _stage.Resume();
        Assert.Equal(["Load", "Play", "Pause", "Resume"], _audio.Calls);
    }

    [Fact]
    public void InstaTune_PlaysWithNoSingers_AndLeavesHistoryAndRotationAlone()
    {
        // An ad-hoc song with no singers plays, and finishing it saves nothing and leaves the
        // singer list unchanged.
        _engine.GoAdHoc([], new SongRef("House Band", "Lola", null, "Lola.cdg"));
        Assert.True(_stage.Begin().Started);
        _audio.Position = TimeSpan.FromSeconds(90); _audio.HasEnded = true;
        _stage.Tick();

        Assert.Equal((StageState.Idle, false), (_stage.State, _stage.LastFinish!.Saved));
        Assert.Empty(_history.All());
        Assert.Equal("Ann", Assert.Single(_engine.Singers).Name);
    }
}
