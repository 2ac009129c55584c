using NAudio.Wave;
using Whisper.net;
using Whisper.net.Ggml;

namespace Headliner.Host;

/// <summary>
/// Voice search: records the microphone while the mic button is held, then turns the words
/// into text with a local Whisper speech model. The model file lives in the local application
/// data folder, apart from the data folder that backups take, and is downloaded once.
/// </summary>
public sealed class WhisperDictation : IDisposable
{
    private static string ModelFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Headliner Karaoke", "ggml-base.bin");

    /// <summary>True once the speech model file is on disk.</summary>
    public static bool HasModel => File.Exists(ModelFile);

    /// <summary>
    /// Downloads the speech model into its folder. It is written to a .part file first, so
    /// a cancelled or failed download never leaves a half model behind.
    /// </summary>
    public static async Task DownloadModelAsync(Action<long, long> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModelFile)!);
        var part = ModelFile + ".part";
        await using (var src = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GgmlType.Base, QuantizationType.NoQuantization, ct))
        await using (var dst = File.Create(part))
        {
            long total = src.CanSeek ? src.Length : 0, got = 0;
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                got += n;
                progress(got, total);
            }
        }
        File.Move(part, ModelFile, true);
    }

    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;
    private readonly List<float> _samples = [];
    private WaveInEvent? _mic;
    private TaskCompletionSource? _stopped;

    /// <summary>The microphone level (0..1) while recording; raised on the audio thread.</summary>
    public event Action<float>? Level;

    /// <summary>Loads the model; the prompt steers it toward the words it is likely to hear.</summary>
    public WhisperDictation(string prompt)
    {
        _factory = WhisperFactory.FromPath(ModelFile);
        _processor = _factory.CreateBuilder().WithLanguage("en").WithPrompt(prompt).Build();
    }

    /// <summary>Starts recording the microphone at 16 kHz mono, as Whisper takes it.</summary>
    public void Start()
    {
        lock (_samples) _samples.Clear();
        _mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
        _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = _stopped;
        _mic.DataAvailable += (_, e) =>
        {
            float peak = 0;
            lock (_samples)
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                {
                    var v = BitConverter.ToInt16(e.Buffer, i) / 32768f;
                    _samples.Add(v);
                    peak = Math.Max(peak, Math.Abs(v));
                }
            Level?.Invoke(peak);
        };
        _mic.RecordingStopped += (_, _) => stopped.TrySetResult();
        _mic.StartRecording();
    }

    /// <summary>Stops recording and returns the words heard ("" when nothing was heard).</summary>
    public async Task<string> StopAsync()
    {
        _mic!.StopRecording();
        await _stopped!.Task;
        _mic.Dispose(); _mic = null;
        float[] audio;
        lock (_samples) audio = [.. _samples];
        if (audio.Length == 0) return "";
        var text = new System.Text.StringBuilder();
        await foreach (var seg in _processor.ProcessAsync(audio))
            text.Append(seg.Text);
        return text.ToString().Trim();
    }

    public void Dispose()
    {
        _mic?.Dispose();
        _processor.Dispose();
        _factory.Dispose();
    }
}
