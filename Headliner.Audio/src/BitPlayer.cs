using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Headliner.Audio;

/// <summary>
/// Plays bit / sound-effect clips on their own WaveOutEvent, simultaneously with each other and
/// over the song. One output per clip (not one global) is what makes overlap possible - pressing
/// a bit while another is still playing must start a second overlapping clip, never cut the
/// first off. A clip self-disposes when it stops; StopAll() stops every clip at once.
/// </summary>
public sealed class BitPlayer : IDisposable
{
    /// <summary>
    /// Keyed by the caller's bit key; at most one clip per key is tracked.
    /// </summary>
    private readonly Dictionary<int, Item> _items = new();
    private float _volume = 0.8f;

    /// <summary>Bit playback volume, 0..1. No per-key listing, so overlapping bits share
    /// this one level - deliberately no per-key state that could desync from actual playback.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            // Applies the new level to every clip already playing; the snapshot guards against end
            // handlers removing items meanwhile.
            foreach (var it in _items.Values.ToList())
                try { it.Reader.Volume = _volume; } catch { }
        }
    }

    /// <summary>Playback device name, resolved the same way as every other player (<see cref="AudioDevices.Open"/>).</summary>
    public string OutputDevice { get; set; } = "";

    /// <summary>Raised with the bit's key when its playback stops, so the owning page can
    /// restore the lane's normal status line.</summary>
    public event Action<int>? Ended;

    public bool IsPlaying(int key) => _items.ContainsKey(key);

    /// <summary>Starts the clip, replacing any same-key instance still playing.</summary>
    public bool Play(int key, string path, out string? error)
    {
        error = null;
        // An immediate stop of the same key, so a repeat press restarts the clip instead of
        // layering it.
        Stop(key, fade: false);
        AudioFileReader? reader = null;
        try
        {
            reader = new AudioFileReader(path) { Volume = _volume };
            // No fade-in: a bit starts at full level immediately. Kept as a FadeInOutSampleProvider
            // solely because Stop() uses its fade-out.
            var fade = new FadeInOutSampleProvider(reader);
            var output = AudioDevices.Open(OutputDevice, fade.ToWaveProvider(), 100, out _);
            var it = new Item { Out = output, Reader = reader, Fade = fade };
            // Captures this instance so a late stop of an older clip can be told apart from the
            // current one.
            output.PlaybackStopped += (_, _) => Cleanup(key, it);
            // Registered before Play so a stop event can always find the item.
            _items[key] = it;
            output.Play();
            return true;
        }
        catch (Exception ex)
        {
            // The file is let go when the output could not be opened.
            reader?.Dispose();
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Playback has stopped: release the clip's output and reader.</summary>
    private void Cleanup(int key, Item it)
    {
        try { it.Out.Dispose(); } catch { }
        try { it.Reader.Dispose(); } catch { }
        // A quick stop/play of the same key disposes the old instance late; only raise Ended for
        // the instance still owning the slot.
        if (_items.TryGetValue(key, out var cur) && cur == it)
        {
            _items.Remove(key);
            Ended?.Invoke(key);
        }
    }

    public void Stop(int key, bool fade = true)
    {
        // A clip already stopping is not stopped again, so a second fade request can't restart its
        // timer.
        if (!_items.TryGetValue(key, out var it) || it.Stopping) return;
        it.Stopping = true;
        if (fade)
        {
            try { it.Fade.BeginFadeOut(250); } catch { }
            // Waits a little past the 250 ms fade so the fade has reached silence before the
            // output stops.
            Task.Delay(320).ContinueWith(_ => { try { it.Out.Stop(); } catch { } });
        }
        else
        {
            try { it.Out.Stop(); } catch { }
        }
    }

    public void StopAll()
    {
        // Iterate a snapshot: each item's end handler can mutate _items.
        foreach (var key in _items.Keys.ToList()) Stop(key, fade: false);
    }

    public void Dispose() => StopAll();

    private sealed class Item
    {
        public WaveOutEvent Out = null!;
        public AudioFileReader Reader = null!;
        public FadeInOutSampleProvider Fade = null!;
        public bool Stopping;
    }
}
