using System.Text.Json;

namespace Headliner.Host;

/// <summary>A named group of singers, by their singer ids.</summary>
public sealed record PeopleGroup(string Name, long[] MemberIds);

/// <summary>The groups of singers, kept as one JSON file.</summary>
public sealed class PeopleStore
{
    private readonly string _file;

    public PeopleStore(string file) { _file = file; }

    /// <summary>Every group; none when the file is missing or cannot be read.</summary>
    public IEnumerable<PeopleGroup> BrowseAll()
    {
        try
        {
            if (File.Exists(_file))
                return JsonSerializer.Deserialize<List<PeopleGroup>>(File.ReadAllText(_file)) ?? new();
        }
        catch { }
        return new List<PeopleGroup>();
    }

    /// <summary>Replace every group with these.</summary>
    public void SaveAll(List<PeopleGroup> groups)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(groups, new JsonSerializerOptions { WriteIndented = true }));
    }
}
