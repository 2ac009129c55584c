namespace Headliner.Host;

/// <summary>
/// File and folder checks with a time limit, so a network share or drive that stopped answering
/// cannot freeze the screen. Out of time counts as not there.
/// </summary>
public static class QuickIO
{
    public static bool DirExists(string path, int timeoutMs) => Within(() => Directory.Exists(path), timeoutMs);

    public static bool FileExists(string path, int timeoutMs) => Within(() => File.Exists(path), timeoutMs);

    private static bool Within(Func<bool> check, int timeoutMs)
    {
        var task = Task.Run(check);
        return task.Wait(timeoutMs) && task.Result;
    }
}
