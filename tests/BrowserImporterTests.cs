using System.Text;

namespace MythrilBrowser.Tests;

public class BrowserImporterTests
{
    static string Tmp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bi-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Creates any missing parent folders so nested relative paths work, and returns the full path
    /// of the written file.
    /// </summary>
    static string Write(string dir, string rel, string text)
    {
        string p = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    const string ChromiumJson = """
        {"roots":{"bookmark_bar":{"type":"folder","children":[
          {"type":"url","name":"A","url":"https://a.org/"},
          {"type":"folder","children":[{"type":"folder","children":[{"type":"url","name":" ","url":"http://deep.org/"}]}]},
          {"type":"url","name":"JS","url":"javascript:alert(1)"},
          {"type":"url","name":"Flags","url":"chrome://flags"}]},
         "other":{"type":"folder","children":[{"type":"url","name":"A again","url":"HTTPS://A.ORG/"}]}}}
        """;

    [Fact]
    public void ChromiumBookmarksWalkNestedFoldersAndDropNonHttp()
    {
        // The raw reader keeps the upper-case copy, because removing duplicates happens only in
        // ImportFromSource.
        var r = BrowserImporter.ImportFromChromiumBookmarks(Write(Tmp(), "Bookmarks", ChromiumJson));
        Assert.Equal(new[] { ("A", "https://a.org/"), ("http://deep.org/", "http://deep.org/"), ("A again", "HTTPS://A.ORG/") }, r);
    }

    [Fact]
    public void FirefoxJsonLz4DecodesLiteralsAndOverlappingMatch()
    {
        // Block: one sequence (literals up to "...b.org/z", then a match at offset 1 of length 5
        // repeating 'z'), then a final literals-only sequence.
        string lit = """{"children":[{"title":"A","uri":"https://a.org/"},{"uri":"place:x"},{"children":[{"uri":"https://b.org/z""";
        string tail = "\"}]}]}";
        // LZ4 token 0xF1: the high nibble 15 means the literal count continues in the next byte
        // (lit.Length - 15, which fits one byte here), and the low nibble 1 means a match length
        // of 1 + 4 = 5.
        var block = new List<byte> { 0xF1, (byte)(lit.Length - 15) };
        block.AddRange(Encoding.ASCII.GetBytes(lit));
        // Match offset 1 as two little-endian bytes, so the five copied bytes repeat the last "z"
        // and give six in all. A final token then holds only the tail's literal count in its high
        // nibble (6 << 4).
        block.AddRange(new byte[] { 1, 0, (byte)(tail.Length << 4) });
        block.AddRange(Encoding.ASCII.GetBytes(tail));
        // An 8-byte magic, then the 4-byte decompressed size in machine byte order (literals + 5
        // matched bytes + tail), then the block.
        var file = Encoding.ASCII.GetBytes("mozLz40\0").Concat(BitConverter.GetBytes(lit.Length + 5 + tail.Length)).Concat(block).ToArray();
        string path = Path.Combine(Tmp(), "b.jsonlz4");
        File.WriteAllBytes(path, file);
        var r = BrowserImporter.ImportFromFirefoxJsonLz4(path);
        Assert.Equal(new[] { ("A", "https://a.org/"), ("https://b.org/zzzzzz", "https://b.org/zzzzzz") }, r);
        // Altering the last magic byte makes the file unrecognised, and the reader then returns an
        // empty list instead of throwing.
        file[7] = (byte)'!';
        File.WriteAllBytes(path, file);
        Assert.Empty(BrowserImporter.ImportFromFirefoxJsonLz4(path));
    }

    [Fact]
    public void NetscapeHtmlDecodesEntitiesAndSkipsNonHttp()
    {
        string path = Write(Tmp(), "b.html", """
            <DL><p><DT><H3>Folder</H3><DL><p>
            <DT><A HREF="https://a.org/?x=1&amp;y=2" ADD_DATE="1">Tom &amp; Jerry &quot;1&quot;</A>
            <DT><A HREF="javascript:void(0)">JS</A>
            <DT><A HREF="http://b.org/"></A>
            </DL><p></DL>
            """);
        // &amp; and &quot; are decoded in both the text and the HREF, the H3 folder name is not an
        // entry, the javascript: link is skipped, and the empty anchor falls back to its URL.
        var r = BrowserImporter.ImportFromHtmlFile(path);
        Assert.Equal(new[] { ("Tom & Jerry \"1\"", "https://a.org/?x=1&y=2"), ("http://b.org/", "http://b.org/") }, r);
    }

    [Fact]
    public void DetectFindsChromiumAndNewestFirefoxBackupAcrossProfiles()
    {
        // Under Mono, LocalApplicationData is $XDG_DATA_HOME (else ~/.local/share) and
        // ApplicationData is $XDG_CONFIG_HOME (else ~/.config), read on every call.
        string data = Tmp(), config = Tmp();
        // Both variables are saved and restored in finally, because the Browser harness sets
        // XDG_DATA_HOME for other tests in the same process.
        string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string chrome = Write(data, "Google/Chrome/User Data/Default/Bookmarks", "{}");
        string ff = Path.Combine(config, "Mozilla", "Firefox", "Profiles");
        var now = DateTime.UtcNow;
        // Backups are 3, 1, 2 and 0 hours old, but the 0-hour one is plain .json and p4 is empty.
        // The expected pick is p2's new.jsonlz4, the newest .jsonlz4 across all profiles.
        foreach (var (rel, age) in new[] { ("p1/bookmarkbackups/old.jsonlz4", 3), ("p2/bookmarkbackups/new.jsonlz4", 1), ("p2/bookmarkbackups/mid.jsonlz4", 2), ("p3/bookmarkbackups/x.json", 0) })
            File.SetLastWriteTimeUtc(Write(ff, rel, ""), now.AddHours(-age));
        Directory.CreateDirectory(Path.Combine(ff, "p4"));
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            var r = BrowserImporter.DetectInstalledBrowsers();
            Assert.Equal(new[] { ("chrome", chrome, "chromium"), ("firefox", Path.Combine(ff, "p2", "bookmarkbackups", "new.jsonlz4"), "firefox") },
                r.Select(s => (s.Id, s.Path, s.Kind)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        }
    }

    [Fact]
    public void ImportFromSourceDedupesCaseInsensitivelyFirstWins()
    {
        string path = Write(Tmp(), "Bookmarks", ChromiumJson);
        var r = BrowserImporter.ImportFromSource(new DetectedBrowserSource("chrome", "Google Chrome", path, "chromium"));
        Assert.Equal(new[] { ("A", "https://a.org/"), ("http://deep.org/", "http://deep.org/") }, r);
        Assert.Empty(BrowserImporter.ImportFromSource(new DetectedBrowserSource("x", "X", path, "other")));
    }
}
