namespace Headliner.Host;

/// <summary>
/// Keeps background work (imports, exports, backups, USB copies) from stuttering a song: the work
/// runs on a low-priority thread and, while a show runs, goes gently or waits for the song to end.
/// </summary>
public static class ShowGuard
{
    private static volatile bool _showOn;

    /// <summary>Wait completely while a show runs, instead of only slowing down.</summary>
    public static bool PauseDuringShow { get; set; }

    /// <summary>Told true when work starts waiting for the song to end, false when it carries on. May come from any thread.</summary>
    public static Action<bool>? Waiting { get; set; }

    /// <summary>Whether a show is running now; asked on the UI thread by Update.</summary>
    public static Func<bool>? Busy { get; set; }

    /// <summary>Ask Busy again (on the UI thread), so background work can read the answer without touching the UI.</summary>
    public static void Update() => _showOn = Busy?.Invoke() ?? false;

    /// <summary>
    /// Called by background work between steps. With no show, it returns at once; during a show
    /// it takes a short breather each step, or waits until the show stops when PauseDuringShow is set.
    /// </summary>
    public static void Pace(CancellationToken ct)
    {
        if (!_showOn) return;
        if (!PauseDuringShow)
        {
            Thread.Sleep(5);
            return;
        }
        Waiting?.Invoke(true);
        try
        {
            while (_showOn && PauseDuringShow)
            {
                ct.ThrowIfCancellationRequested();
                Thread.Sleep(250);
            }
        }
        finally { Waiting?.Invoke(false); }
    }

    public static Task RunLow(Action work) => RunLow(() => { work(); return true; });

    /// <summary>Run the work on its own below-normal priority thread.</summary>
    public static Task<T> RunLow<T>(Func<T> work) => Task.Factory.StartNew(() =>
    {
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        return work();
    }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
