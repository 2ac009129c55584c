using Headliner.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace Headliner.Tests;

/// <summary>A folder under the system temp path, deleted with the test; also opens a database in it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("headliner-").FullName;

    public string File(string name, byte[]? bytes = null)
    {
        var p = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllBytes(p, bytes ?? [1, 2, 3]);
        return p;
    }

    public HeadlinerDb Db(string name = "headliner.db") => new(System.IO.Path.Combine(Path, name));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch { }
    }
}
