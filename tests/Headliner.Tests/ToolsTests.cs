using Headliner.Audio;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;
using NAudio.Wave;

namespace Headliner.Tests;

/// <summary>The main window's tools: an InstaTune song on the stage, and an AutoRecord take kept.</summary>
public sealed class ToolsTests
{
    [Fact]
    public void InstaTune_PlaysWithNoSingers_AndLeavesHistoryAndRotationAlone()
    {
        using var t = new TempDir();
        using var db = t.Db();
        var history = new SqliteHistoryRepository(db);
        var engine = new RotationEngine(new SqliteSingerRepository(db), history, "night");
        var audio = new FakeAudio();
        var stage = new StagePlayer(engine, audio, p => Path.Combine(t.Path, p));
        engine.AddSinger("Ann"); engine.AddSinger("Bob");
        t.File("Intro.mp3");
        t.File("Intro.cdg", [.. CdgTests.ClutLow(0, 0xFFF), .. CdgTests.Preset(1)]);

        engine.GoAdHoc(Array.Empty<long>(), new SongRef("House Band", "Intro", null, "Intro.cdg"));
        Assert.True(stage.Begin().Started);
        audio.Position = TimeSpan.FromSeconds(90); audio.HasEnded = true;
        stage.Tick();

        Assert.Equal((StageState.Idle, false), (stage.State, stage.LastFinish!.Saved));
        Assert.Empty(history.All());
        Assert.Equal(["Ann", "Bob"], engine.Singers.Select(s => s.Name));
    }

    [Fact]
    public async Task RecordedTake_AsWav_IsMovedToItsName()
    {
        using var t = new TempDir();
        var wav = Path.Combine(t.Path, "~take.wav");
        using (var w = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2))) w.Write(new byte[4000], 0, 4000);
        var done = new TaskCompletionSource<(string?, string?)>();

        PerformanceRecorder.Finish(wav, Path.Combine(t.Path, "Ann - Lola"), "WAV", false, (f, e) => done.SetResult((f, e)));

        var (file, err) = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((Path.Combine(t.Path, "Ann - Lola.wav"), null), (file, err));
        Assert.True(File.Exists(file));
        Assert.False(File.Exists(wav));
    }
}
