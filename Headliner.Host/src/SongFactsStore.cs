using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Headliner.Core.Licensing;

namespace Headliner.Host;

/// <summary>
/// "ℹ Did you know?" lines that can scroll on the screens behind your
/// vocalists, tied to the song that's on.
///
/// This is a plain lookup table: a starter set built into the app, a free
/// facts file shipped beside it, and an installed pack if there is one.
///
/// A song with no entry gets nothing — not a guess.
/// </summary>
public static class SongFactsStore
{
    /// <summary>
    /// All three maps are null until the first call to Ensure builds them, and Reload sets them
    /// back to null so the next access rebuilds everything.
    /// </summary>
    private static Dictionary<string, List<FactEntry>>? _bySong, _byArtist;
    private static Dictionary<string, FactEntry>? _byId;
    /// <summary>
    /// Marked null! because Ensure always assigns both sets before any caller reads them.
    /// </summary>
    private static HashSet<string> _lockedSong = null!, _lockedArtist = null!;
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>What's currently installed, so the library can say it.</summary>
    public static string PackVersion { get; private set; } = "";

    private static string Folder => Path.Combine(HostSettings.DataFolder, "facts");

    /// <summary>Where an installed pack is kept.</summary>
    public static string PackPath => Path.Combine(Folder, "songfacts-pack.json");

    /// <summary>Has a pack been installed?</summary>
    public static bool PackInstalled
    {
        get { try { return File.Exists(PackPath); } catch { return false; } }
    }

    /// <summary>
    /// Where the full pack is downloaded from once it's published.
    ///
    /// Left empty until the pack itself exists and is hosted — an empty
    /// string here means the download button reports "not published yet"
    /// instead of fetching a file that isn't there.
    /// </summary>
    public static readonly string PackUrl = "";

    /// <summary>How many facts are loaded.</summary>
    public static int Count { get { Ensure(); return _byId!.Count; } }

    /// <summary>
    /// Lower-case letters and digits only, so punctuation doesn't decide a match.
    /// </summary>
    private static string Words(string s)
    {
        // "&" is turned into "and" before the regex strips symbols, so it is then dropped as a
        // joiner word in artist keys. Apostrophes are removed rather than spaced, so "Don't"
        // becomes "dont", not "don t".
        s = s.ToLowerInvariant().Replace("&", " and ").Replace("'", "");
        // Only ASCII a-z and 0-9 survive. Accented or non-Latin letters become spaces, so two
        // names that differ only in those letters can share a key.
        s = Regex.Replace(s, "[^a-z0-9]+", " ");
        return s.Trim();
    }

    /// <summary>Joiner words left out of an artist's key, so "The Beatles"
    /// and "Beatles" file under the same key.</summary>
    private static readonly HashSet<string> Skip = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "feat", "featuring", "ft", "with",
    };

    public static string ArtistKey(string artist) =>
        string.Join(" ", Words(artist).Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                                       .Where(w => !Skip.Contains(w))
                                       .OrderBy(w => w, System.StringComparer.Ordinal));

    public static string TitleKey(string title)
    {
        // Bracketed extras like "(From the Netflix Series…)" say nothing
        // about the song, so they shouldn't decide the match.
        title = Regex.Replace(title, @"[\(\[][^\)\]]*[\)\]]", " ");
        var words = Words(title).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        // Count > 1 keeps a title that is only "The" or "A" from becoming an empty key.
        if (words.Count > 1 && (words[0] == "the" || words[0] == "a"))
        {
            // A leading "The" or "A" is dropped, so titles with and without it match.
            words.RemoveAt(0);
        }
        return string.Join(" ", words);
    }

    private static void Ensure()
    {
        // Built once on first use. Every public lookup calls this first.
        if (_byId is not null) return;
        // The starter set, the free facts file and an installed pack are
        // merged by id; the first one seen wins.
        var facts = new List<FactEntry>(Starter);
        // PackVersion ends up naming the last source that loaded, so a pack that fails to parse
        // leaves the free-file or starter label.
        PackVersion = "starter set";

        try
        {
            var free = Path.Combine(AppContext.BaseDirectory, "Facts", "songfacts-free.json");
            if (File.Exists(free))
            {
                var p = JsonSerializer.Deserialize<FactsPack>(File.ReadAllText(free), Json);
                if (p is not null) { facts.AddRange(p.Facts); PackVersion = "free facts"; }
            }
        }
        catch { }

        try
        {
            if (File.Exists(PackPath))
            {
                var p = JsonSerializer.Deserialize<FactsPack>(File.ReadAllText(PackPath), Json);
                if (p is not null)
                {
                    facts.AddRange(p.Facts);
                    PackVersion = string.IsNullOrWhiteSpace(p.PackVersion) ? "installed pack" : "pack " + p.PackVersion;
                }
            }
        }
        catch { }

        _byId = new();
        _bySong = new();
        _byArtist = new();
        _lockedSong = new();
        _lockedArtist = new();

        // What's in the paid pack but not here, by artist and title only, so
        // the list can say so instead of staying blank.
        try
        {
            var idx = Path.Combine(AppContext.BaseDirectory, "Facts", "songfacts-index.json");
            if (File.Exists(idx))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(idx));
                // The index root has an "s" array of [artist, title] pairs. A missing property or
                // a short entry throws, and the catch below skips the whole index.
                foreach (var e in doc.RootElement.GetProperty("s").EnumerateArray())
                {
                    var a = e[0].GetString() ?? "";
                    var t = e[1].GetString() ?? "";
                    // A blank title marks the artist as locked, mirroring how artist-wide facts
                    // are filed below.
                    if (string.IsNullOrWhiteSpace(t)) _lockedArtist.Add(ArtistKey(a));
                    else _lockedSong.Add(ArtistKey(a) + "|" + TitleKey(t));
                }
            }
        }
        catch { }

        foreach (var f in facts)
        {
            // Lines without an id or text are skipped here. Pack files are filtered more strictly
            // on install.
            if (string.IsNullOrWhiteSpace(f.Id) || string.IsNullOrWhiteSpace(f.Text)) continue;
            // Sources are added in the order starter set, free file, installed pack. A pack entry
            // that reuses a starter or free id is therefore dropped and never replaces it.
            if (_byId.ContainsKey(f.Id)) continue;     // first one wins, so the starter set holds
            _byId[f.Id] = f;

            var a = ArtistKey(f.Artist);
            // A fact with no title is about the artist, so it's filed for
            // every song by them.
            var map = string.IsNullOrWhiteSpace(f.Title) ? _byArtist : _bySong;
            // Song keys are "artistkey|titlekey". For, Has and HasLocked must build keys the same
            // way or lookups miss.
            var key = string.IsNullOrWhiteSpace(f.Title) ? a : a + "|" + TitleKey(f.Title);
            if (!map.TryGetValue(key, out var l)) map[key] = l = new();
            l.Add(f);
        }
    }

    public static void Reload()
    {
        // Only the id map has to be null for Ensure to rebuild. The locked sets are replaced
        // inside Ensure.
        _byId = null; _bySong = null; _byArtist = null;
        Ensure();
    }

    /// <summary>
    /// Facts for a song, best first.
    ///
    /// Song-specific lines come before artist-wide ones.
    /// </summary>
    public static List<FactEntry> For(string artist, string title)
    {
        Ensure();
        var a = ArtistKey(artist);
        var t = TitleKey(title);
        var list = new List<FactEntry>();
        // Song-specific facts are added first, then artist-wide ones, which gives the "best first"
        // order.
        if (_bySong!.TryGetValue(a + "|" + t, out var s)) list.AddRange(s);
        if (_byArtist!.TryGetValue(a, out var artistFacts)) list.AddRange(artistFacts);
        return list;
    }

    /// <summary>
    /// Is there a Backstage fact for this that isn't installed?
    /// Used to say so under a song, instead of the facts panel looking broken.
    /// </summary>
    public static bool HasLocked(string artist, string title)
    {
        Ensure();
        // An installed fact for the song or artist means nothing is reported as locked, even if
        // the index lists more.
        if (Has(artist, title)) return false;
        var a = ArtistKey(artist);
        return _lockedSong.Contains(a + "|" + TitleKey(title)) || _lockedArtist.Contains(a);
    }

    public static bool Has(string artist, string title)
    {
        try
        {
            Ensure();
            var a = ArtistKey(artist);
            // Any failure, including a null argument, reads as "no facts" rather than reaching the
            // caller.
            return _bySong!.ContainsKey(a + "|" + TitleKey(title)) || _byArtist!.ContainsKey(a);
        }
        catch { return false; }
    }

    /// <summary>
    /// The prefix every fact line on the promos starts with, so a fact that's
    /// already scrolling can be found again instead of adding a second copy.
    /// </summary>
    private const string Lead = "ℹ Did you know? ";

    /// <summary>
    /// Runs are concatenated without separators, so the Lead run plus the fact run read back as
    /// exactly Lead + ScrollText.
    /// </summary>
    private static string Joined(PromoLine l) => string.Concat(l.Runs.Select(r => r.Text));

    /// <summary>
    /// What actually scrolls. Long lines are cut to this many words; the
    /// full text is still what the card shows.
    /// </summary>
    public const int MaxScrollWords = 20;

    public static string ScrollText(FactEntry f)
    {
        // Short is used when it has any non-space text. Otherwise the full Text is cut down.
        var src = (f.Short.Trim().Length > 0 ? f.Short : f.Text).Trim();
        var words = src.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= MaxScrollWords) return src;
        var cut = string.Join(" ", words.Take(MaxScrollWords));
        // End on a sentence if one's close, otherwise say the line ran on.
        var stop = cut.LastIndexOfAny(new[] { '.', '!', '?' });
        // stop is -1 when the cut has no sentence end. With a 120-character cut, a full stop at
        // index 80 (> 60) ends the line there. One at index 40 is ignored and "…" is added
        // instead.
        return stop > cut.Length / 2 ? cut[..(stop + 1)] : cut.TrimEnd(',', ';', ':', '-') + "…";
    }

    /// <summary>Is this fact already one of the running lines?</summary>
    public static bool IsOnPromos(FactEntry f)
    {
        var want = Lead + ScrollText(f);
        // Matching is on the exact shown text. Changing Lead, MaxScrollWords or a fact's wording
        // means lines already saved are no longer recognised as that fact.
        return PromoStore.Load().Any(l => Joined(l) == want);
    }

    /// <summary>
    /// Put a fact on the promos, or take it off again.
    ///
    /// Keyed on the text the line shows.
    /// </summary>
    public static void SetOnPromos(FactEntry f, bool on)
    {
        var want = Lead + ScrollText(f);
        var lines = PromoStore.Load();
        // Removing first means switching on an existing line never adds a second copy.
        lines.RemoveAll(l => Joined(l) == want);
        if (on)
        {
            lines.Add(new PromoLine
            {
                Runs = new()
                {
                    new PromoRun { Text = Lead, Color = 9, Bold = true },
                    new PromoRun { Text = ScrollText(f), Color = 1 },
                },
            });
        }
        PromoStore.Save(lines);
    }

    /// <summary>How many of the current lines are facts, for the button to say.</summary>
    public static int FactsOnPromos =>
        PromoStore.Load().Count(l => Joined(l).StartsWith(Lead, System.StringComparison.Ordinal));

    /// <summary>
    /// Install a downloaded pack: validate it, write it where the app will
    /// look, and pick it up straight away.
    ///
    /// A half-written or corrupted file is refused instead of blanking the
    /// feature — and the existing pack is only replaced once the new one has
    /// been read cleanly.
    /// </summary>
    public static int InstallPackFile(string path)
    {
        return InstallPackText(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>
    /// Install a pack from its text — used by the in-app update, which gets
    /// the file off the update server instead of the site.
    /// </summary>
    public static int InstallPackText(string text)
    {
        var pack = JsonSerializer.Deserialize<FactsPack>(text, Json)
                   ?? throw new InvalidDataException("This is not a song facts pack.");

        // Artist is required here, though Ensure accepts an entry without one.
        var good = pack.Facts.Where(f => !string.IsNullOrWhiteSpace(f.Id)
                                      && !string.IsNullOrWhiteSpace(f.Text)
                                      && !string.IsNullOrWhiteSpace(f.Artist)).ToList();
        // Throws before anything is written, so a bad file leaves the installed pack as it was.
        if (good.Count == 0) throw new InvalidDataException("This file has no usable facts in it.");

        // What's written is the cleaned pack, not whatever arrived.
        pack.Facts = good;

        Directory.CreateDirectory(Folder);
        // Written to a side file and moved over the pack, so a crash mid-write never leaves a
        // partial pack where Ensure reads it.
        var tmp = PackPath + ".part";
        File.WriteAllText(tmp, JsonSerializer.Serialize(pack, Json), Encoding.UTF8);
        File.Move(tmp, PackPath, overwrite: true);
        // Reload picks up the new pack at once. Ids that match the starter set or free file still
        // lose to them.
        Reload();
        return good.Count;
    }

    public sealed record UpdateResult(bool Installed, int Added, int Total, string PackVersion, string Message);

    /// <summary>
    /// Check for and install a newer Backstage Facts pack.
    ///
    /// Two different things can go wrong and they have to read differently:
    /// <i>no key</i> isn't a failure, and the pack already being current
    /// isn't either — there has to be a sentence for "nothing new here".
    ///
    /// Never throws. Being offline should not throw anyone out of the show,
    /// so every path comes back as a result with a sentence in it.
    /// </summary>
    public static async Task<UpdateResult> UpdateFromServerAsync(string appVersion, CancellationToken ct = default)
    {
        var product = LicenseProduct.BackstageFacts;
        var dir = Path.Combine(HostSettings.DataFolder, "License", "backstage-facts");
        try
        {
            // With no key file, the method returns before any network call is made.
            if (!File.Exists(Path.Combine(dir, "license.key")))
                return new UpdateResult(false, 0, Count, PackVersion,
                    "No Backstage Facts key is registered.");

            Ensure();
            // Taken before installing, so the count difference below measures what the install
            // changed.
            var had = _byId!.Count;

            var info = await PackageClient.GetInfoAsync(product, dir, appVersion, ct);
            // The live version is compared with the installed pack's own
            // version, which is what travels with the actual file.
            if (info is not null && info.PackVersion.Length > 0 && "pack " + info.PackVersion == PackVersion)
                return new UpdateResult(false, 0, had, PackVersion, "Your Backstage Facts are up to date.");

            var text = await PackageClient.DownloadAsync(product, dir, appVersion, ct);
            InstallPackText(text);
            var after = Count;
            // A smaller pack gives a negative difference. The reported count is clamped to 0 and
            // the message falls back to the total.
            var added = after - had;
            return new UpdateResult(true, System.Math.Max(0, added), after, PackVersion,
                added > 0 ? $"{added:N0} new facts were added. You now have {after:N0}."
                          : $"Backstage Facts is installed. You have {after:N0} facts.");
        }
        catch (ActivationException ex)
        {
            // Activation problems are shown with their own message and aren't written to the error
            // log.
            return new UpdateResult(false, 0, Count, PackVersion, ex.Message);
        }
        catch (System.Exception ex)
        {
            // Failing to write the log is ignored, so the method still returns a result.
            try { File.AppendAllText(Path.Combine(HostSettings.DataFolder, "facts-update-error.txt"),
                System.DateTime.Now + "  " + ex + "\r\n\r\n"); } catch { }
            return new UpdateResult(false, 0, Count, PackVersion,
                "Backstage Facts could not be updated right now. (" + ex.GetType().Name + ": " + ex.Message + ")");
        }
    }

    /// <summary>
    /// Download the full pack and install it. reports (bytes so far, total).
    /// </summary>
    public static async Task<int> DownloadPackAsync(System.Action<long, long> progress, CancellationToken ct = default)
    {
        if (PackUrl.Length == 0)
            throw new System.InvalidOperationException("The full pack has not been published yet.");

        Directory.CreateDirectory(Folder);
        var part = Path.Combine(Folder, "download.part");

        using var http = new HttpClient { Timeout = System.TimeSpan.FromMinutes(10) };
        using var resp = await http.GetAsync(PackUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Total is 0 when the server sends no Content-Length. Progress callers must allow for
        // that.
        var total = resp.Content.Headers.ContentLength ?? 0;
        try
        {
            using (var src = await resp.Content.ReadAsStreamAsync(ct))
            using (var dst = File.Create(part))
            {
                var buf = new byte[81920];
                long got = 0; int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Called on every buffer, on whatever thread the awaited reads resume on.
                    progress(got, total);
                }
            }

            // InstallPackFile reads this file and writes its own temp file, so the download file
            // can still be deleted in finally whether install succeeds or throws.
            return InstallPackFile(part);
        }
        finally { try { File.Delete(part); } catch { } }
    }

    /// <summary>Source label for the built-in starter facts.</summary>
    private const string Src = "Starter set";

    /// <summary>
    /// Every starter entry is tagged with the Src label, and the facts panel can show that label as
    /// its source.
    /// </summary>
    private static FactEntry F(string id, string artist, string title, string text, string shortText) =>
        new() { Id = id, Artist = artist, Title = title, Text = text, Short = shortText, Source = Src };

    /// <summary>A small set of well-known facts so the feature has
    /// something on day one.</summary>
    private static readonly FactEntry[] Starter = new[]
    {
        F("s001", "Eric Clapton", "Cocaine", "J.J. Cale wrote \"Cocaine\" and recorded it first in 1976. Clapton's 1977 version made it famous.", "J.J. Cale wrote \"Cocaine\" in 1976. Clapton's 1977 version made it famous."),
        F("s002", "Eric Clapton", "", "After his own recovery, Eric Clapton founded the Crossroads Centre treatment facility in Antigua in 1998.", "Eric Clapton founded the Crossroads Centre treatment facility in Antigua after his own recovery."),
        F("s003", "Queen", "Bohemian Rhapsody", "At nearly six minutes it was thought too long for radio, yet it spent nine weeks at number one in the UK.", "\"Bohemian Rhapsody\" was thought too long for radio, yet spent nine weeks at number one in the UK."),
        F("s004", "Journey", "Don't Stop Believin'", "The big chorus doesn't arrive until close to the end of the song.", "In \"Don't Stop Believin'\", the big chorus doesn't arrive until close to the end."),
        F("s005", "Whitney Houston", "I Will Always Love You", "Dolly Parton wrote and first recorded it. Whitney's 1992 version spent 14 weeks at number one in the US.", "Dolly Parton wrote \"I Will Always Love You\". Whitney's version spent 14 weeks at number one."),
        F("s006", "Dolly Parton", "", "Dolly Parton has said she wrote both \"Jolene\" and \"I Will Always Love You\" on the same day.", "Dolly Parton says she wrote \"Jolene\" and \"I Will Always Love You\" on the same day."),
        F("s007", "Aretha Franklin", "Respect", "Otis Redding wrote and first recorded \"Respect\". Aretha's 1967 version made it an anthem.", "Otis Redding wrote \"Respect\". Aretha Franklin's 1967 version made it an anthem."),
        F("s008", "Johnny Cash", "Ring of Fire", "June Carter co-wrote it. Cash said he heard the mariachi-style horns in a dream.", "June Carter co-wrote \"Ring of Fire\". Johnny Cash heard the mariachi horns in a dream."),
        F("s009", "Elvis Presley", "Hound Dog", "Leiber and Stoller wrote it for Big Mama Thornton, whose 1953 recording was a hit before Elvis sang it.", "\"Hound Dog\" was a hit for Big Mama Thornton in 1953 before Elvis ever sang it."),
        F("s010", "Guns N' Roses", "Sweet Child O' Mine", "The famous opening riff began as a finger exercise that Slash was playing as a joke.", "Slash's famous \"Sweet Child O' Mine\" riff began as a joking finger exercise."),
        F("s011", "The Beatles", "Hey Jude", "Paul McCartney wrote it to comfort John Lennon's young son Julian during his parents' divorce.", "Paul McCartney wrote \"Hey Jude\" to comfort John Lennon's young son Julian."),
        F("s012", "Bon Jovi", "Livin' on a Prayer", "Richie Sambora played the guitar intro through a talk box.", "Richie Sambora played the \"Livin' on a Prayer\" intro through a talk box."),
        F("s013", "Neil Diamond", "Sweet Caroline", "Neil Diamond said it was inspired by a photo of a young Caroline Kennedy.", "Neil Diamond said \"Sweet Caroline\" was inspired by a photo of young Caroline Kennedy."),
        F("s014", "Frank Sinatra", "My Way", "The tune comes from a French song, \"Comme d'habitude\". Paul Anka wrote the English words.", "\"My Way\" borrows its tune from the French song \"Comme d'habitude\". Paul Anka wrote the English words."),
        F("s015", "Tina Turner", "Proud Mary", "John Fogerty wrote it for Creedence Clearwater Revival in 1969, years before Tina's version.", "John Fogerty wrote \"Proud Mary\" for Creedence in 1969, long before Tina Turner's version."),
    };
}
