#pragma warning disable CS8618, CS0169, CS8602
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Runtime.Versioning;

namespace MythrilBrowser;

/// <summary>One detected browser data source.</summary>
sealed record DetectedBrowserSource(string Id, string Name, string Path, string Kind);

/// <summary>
/// Standalone browser-bookmark-import module with no UI. Detects
/// Chromium-family bookmark files and Firefox-family <c>jsonlz4</c>
/// bookmark backups, and imports bookmarks from them or from a
/// Netscape-format HTML bookmark file.
/// </summary>
static class BrowserImporter
{
    /// <summary>Detects installed browser bookmark sources: the
    /// Chromium-family (Chrome/Chromium/Edge/Brave/Opera/OperaGX/Vivaldi/Arc)
    /// <c>Bookmarks</c> file and the Firefox-family
    /// (Firefox/Zen/LibreWolf/Floorp) most recent
    /// <c>bookmarkbackups\*.jsonlz4</c> backup. Missing paths are
    /// simply not detected.</summary>
    public static List<DetectedBrowserSource> DetectInstalledBrowsers()
    {
        var results = new List<DetectedBrowserSource>();
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);  // Roaming AppData — Firefox/Zen/LibreWolf/Floorp use this, NOT LocalAppData.

        // Chromium-family — single canonical Bookmarks JSON file.
        string[] chromiumIds     = { "chrome", "chromium", "edge", "brave", "opera", "operagx", "vivaldi", "arc" };
        string[] chromiumNames   = { "Google Chrome", "Chromium", "Microsoft Edge", "Brave", "Opera", "Opera GX", "Vivaldi", "Arc" };
        string[] chromiumPaths   =
        {
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Bookmarks"),
            Path.Combine(localAppData, "Chromium", "User Data", "Default", "Bookmarks"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Bookmarks"),
            Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Bookmarks"),
            Path.Combine(appData, "Opera Software", "Opera Stable", "Bookmarks"),
            Path.Combine(appData, "Opera Software", "Opera GX Stable", "Bookmarks"),
            Path.Combine(localAppData, "Vivaldi", "User Data", "Default", "Bookmarks"),
            Path.Combine(localAppData, "Packages", "TheBrowserCompany.Arc_ttt1ap7aakyb4", "LocalCache", "Local", "Arc", "User Data", "Default", "Bookmarks"),
        };
        for (int i = 0; i < chromiumIds.Length; i++)
        {
            // The ids, names and paths arrays are matched by index and must keep the same length
            // and order.
            if (File.Exists(chromiumPaths[i])) results.Add(new DetectedBrowserSource(chromiumIds[i], chromiumNames[i], chromiumPaths[i], "chromium"));
        }

        // Firefox-family — <family>\Profiles\* profile dirs with
        // bookmarkbackups\*.jsonlz4, most-recent-by-mtime backup.
        string[] ffIds = { "firefox", "zen", "librewolf", "floorp" };
        string[] ffNames = { "Mozilla Firefox", "Zen Browser", "LibreWolf", "Floorp" };
        string[] ffBases =
        {
            Path.Combine(appData, "Mozilla", "Firefox", "Profiles"),
            Path.Combine(appData, "zen", "Profiles"),
            Path.Combine(appData, "librewolf", "Profiles"),
            Path.Combine(appData, "Floorp", "Profiles"),
        };
        for (int i = 0; i < ffIds.Length; i++)
        {
            if (!Directory.Exists(ffBases[i])) continue;
            string? bestPath = null;
            DateTime bestTime = DateTime.MinValue;
            try
            {
                foreach (var profDir in Directory.EnumerateDirectories(ffBases[i]))
                {
                    string backupDir = Path.Combine(profDir, "bookmarkbackups");
                    if (!Directory.Exists(backupDir)) continue;
                    foreach (var f in Directory.EnumerateFiles(backupDir, "*.jsonlz4"))
                    {
                        var t = File.GetLastWriteTimeUtc(f);
                        // One best time is kept across all profiles of a family, so only the
                        // newest backup from any profile is reported. Because the comparison is
                        // strict, a tie keeps the file enumerated first.
                        if (t > bestTime) { bestTime = t; bestPath = f; }
                    }
                }
            }
            catch { /* enumeration failure — keep what was found */ }
            // This runs even if enumeration threw partway, so a backup found before the failure is
            // still reported.
            if (bestPath != null) results.Add(new DetectedBrowserSource(ffIds[i], ffNames[i], bestPath, "firefox"));
        }

        return results;
    }

    /// <summary>Shared URL dedupe (case-insensitive URL, first
    /// wins, blank URLs dropped) applied by <see cref="ImportFromSource"/>.</summary>
    private static List<(string name, string url)> Dedupe(List<(string name, string url)> items)
    {
        // Comparison ignores case across the whole URL, path included, and the first occurrence
        // keeps its name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string name, string url)>(items.Count);
        foreach (var it in items)
        {
            if (string.IsNullOrWhiteSpace(it.url)) continue;
            if (seen.Add(it.url)) result.Add(it);
        }
        return result;
    }

    /// <summary>Imports bookmarks from a detected source, choosing the
    /// Chromium JSON or the Firefox jsonlz4 parser by its kind.</summary>
    public static List<(string name, string url)> ImportFromSource(DetectedBrowserSource src)
    {
        // An unknown Kind yields an empty list rather than an error.
        var results = src.Kind switch
        {
            "chromium" => ImportFromChromiumBookmarks(src.Path),
            "firefox" => ImportFromFirefoxJsonLz4(src.Path),
            _ => new List<(string name, string url)>(),
        };
        // Duplicates are removed only on this path. ImportFromHtmlFile and the per-format
        // importers return duplicates as found.
        return Dedupe(results);
    }

    /// <summary>Chromium-family Bookmarks JSON import (depth-first
    /// walk of every <c>roots</c> entry → children tree): collects every
    /// <c>"type": "url"</c> node whose <c>url</c> starts with
    /// <c>http(s)://</c>, <c>name</c> falling back to the URL.
    /// Missing/invalid JSON → empty list (tolerant).</summary>
    public static List<(string name, string url)> ImportFromChromiumBookmarks(string path)
    {
        var results = new List<(string name, string url)>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A missing or non-object roots gives an empty list. Every property under roots is
            // walked as a separate tree.
            if (!doc.RootElement.TryGetProperty("roots", out var roots) || roots.ValueKind != JsonValueKind.Object)
                return results;
            foreach (var rootProp in roots.EnumerateObject())
                WalkChromiumNode(rootProp.Value, results);
        }
        catch { /* invalid/missing JSON — tolerated */ }
        return results;
    }

    private static void WalkChromiumNode(JsonElement el, List<(string name, string url)> results)
    {
        if (el.ValueKind != JsonValueKind.Object) return;
        // A missing or null type becomes "", so folder nodes add nothing here but still have their
        // children walked.
        string type = el.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
        if (type == "url" && el.TryGetProperty("url", out var u))
        {
            string url = u.GetString() ?? "";
            string name = el.TryGetProperty("name", out var n) ? (n.GetString() ?? url) : url;
            // http(s):// guard — drops special schemes.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The URL is trimmed only after the prefix check, so a URL with leading whitespace
                // is dropped. A blank name falls back to the URL.
                results.Add((string.IsNullOrWhiteSpace(name) ? url : name.Trim(), url.Trim()));
            }
        }
        // Children are walked for every object node, url nodes included.
        if (el.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in kids.EnumerateArray())
                WalkChromiumNode(child, results);
        }
    }

    /// <summary>Firefox-family jsonlz4 import: mozLz40 LZ4 block
    /// decompress → JSON walk collecting every <c>uri</c> node with an
    /// <c>http(s)://</c> URL, <c>title</c> falling back to the URL.
    /// Missing/corrupt file → empty list (tolerant).</summary>
    public static List<(string name, string url)> ImportFromFirefoxJsonLz4(string path)
    {
        var results = new List<(string name, string url)>();
        try
        {
            var data = File.ReadAllBytes(path);
            // mozLz40 header = 8-byte magic + 4-byte LE uncompressed
            // length; LZ4 block payload after that.
            if (data.Length < 12) return results;
            string magic = System.Text.Encoding.ASCII.GetString(data, 0, 8);
            // The magic's eighth byte is a NUL, so it takes part in the comparison.
            if (magic != "mozLz40\0") return results;
            int uncompressedLen = BitConverter.ToInt32(data, 8);
            // The cap is 67,108,864 bytes and bounds the allocation made by DecompressLz4Block.
            if (uncompressedLen <= 0 || uncompressedLen > 64 * 1024 * 1024) return results; // sanity guard on untrusted on-disk data
            var json = DecompressLz4Block(data, 12, data.Length - 12, uncompressedLen);
            using var doc = JsonDocument.Parse(json);
            WalkFirefoxNode(doc.RootElement, results);
        }
        catch { /* missing/corrupt jsonlz4 — tolerated */ }
        return results;
    }

    private static void WalkFirefoxNode(JsonElement el, List<(string name, string url)> results)
    {
        if (el.ValueKind != JsonValueKind.Object) return;
        // Only a string uri counts. The title may be absent, in which case the URL is used.
        if (el.TryGetProperty("uri", out var u) && u.ValueKind == JsonValueKind.String)
        {
            string url = u.GetString() ?? "";
            string name = el.TryGetProperty("title", out var t) ? (t.GetString() ?? url) : url;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                results.Add((string.IsNullOrWhiteSpace(name) ? url : name.Trim(), url.Trim()));
            }
        }
        if (el.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in kids.EnumerateArray())
                WalkFirefoxNode(child, results);
        }
    }

    /// <summary>Standard LZ4 block decompress (the jsonlz4 payload is
    /// a raw LZ4 block per mozLz40): literal-length/match-length
    /// nibbles, extension bytes that chain on 0xFF, little-endian
    /// match offset, overlap-safe forward copy from the
    /// already-produced output.</summary>
    private static byte[] DecompressLz4Block(byte[] src, int srcOffset, int srcLen, int dstLen)
    {
        // The output is sized once from the header length and is never grown.
        var dst = new byte[dstLen];
        int ip = srcOffset;
        int iend = srcOffset + srcLen;
        int op = 0;

        while (ip < iend)
        {
            int token = src[ip++];
            int litLen = token >> 4;
            // A nibble of 15 means extension bytes follow and are added until one is below 0xFF.
            // For example, 15 + 255 + 10 gives 280 literals.
            if (litLen == 15)
            {
                byte b;
                do
                {
                    b = src[ip++];
                    litLen += b;
                } while (b == 0xFF && ip < iend);
            }
            if (litLen > 0)
            {
                Buffer.BlockCopy(src, ip, dst, op, Math.Min(litLen, dstLen - op));
                ip += litLen;
                op += litLen;
            }
            // Input ending right after the literals is the normal end of the block, because the
            // final sequence has no offset.
            if (ip >= iend) break; // last sequence is literals-only
            // The match offset is two bytes, low byte first. Bytes 0x10 0x02 give 0x0210, which is
            // 528.
            int offset = src[ip] | (src[ip + 1] << 8);
            ip += 2;
            // An offset of zero, or one reaching back before the start of the output, stops
            // decoding and returns the partly filled buffer.
            if (offset <= 0 || offset > op) break; // corrupt-input clamp, no crash
            // Match length is the low nibble plus 4, so nibble 0 means 4 bytes and nibble 15 means
            // 19 before extension bytes are added.
            int matchLen = (token & 0x0F) + 4;
            if ((token & 0x0F) == 15)
            {
                byte b;
                do
                {
                    b = src[ip++];
                    matchLen += b;
                } while (b == 0xFF && ip < iend);
            }
            // rp points into output that has already been written, offset bytes back.
            int rp = op - offset;
            // The copy goes byte by byte so that when offset is smaller than matchLen it re-reads
            // bytes it has just written. With offset 1 and matchLen 5, one byte is repeated five
            // times. It stops at dstLen, so a match that runs past the declared length is cut
            // short.
            for (int i = 0; i < matchLen && op < dstLen; i++)
                dst[op++] = dst[rp++]; // overlap-safe forward copy (offset < matchLen repeats)
        }
        return dst;
    }

    /// <summary>Netscape-format HTML bookmark-file parse. Regex-extracts
    /// <c>&lt;A HREF="url"&gt;title&lt;/A&gt;</c> anchors, HTML-decodes
    /// URL and title (<c>System.Net.WebUtility.HtmlDecode</c>),
    /// http(s)-only, title falling back to the URL.</summary>
    public static List<(string name, string url)> ImportFromHtmlFile(string path)
    {
        var results = new List<(string name, string url)>();
        try
        {
            var html = File.ReadAllText(path);
            // The HREF must be double-quoted and start with http or https. Because the text cannot
            // contain '<', anchors holding nested markup are skipped.
            var anchorRe = new Regex("<A\\s+[^>]*HREF=\"(https?://[^\"]+)\"[^>]*>([^<]*)</A>", RegexOptions.IgnoreCase);
            foreach (Match m in anchorRe.Matches(html))
            {
                // Decoding happens after matching, so an entity such as &amp; in the URL becomes a
                // literal &.
                string url = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                string name = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
                if (string.IsNullOrWhiteSpace(url)) continue;
                results.Add((string.IsNullOrWhiteSpace(name) ? url : name, url));
            }
        }
        catch { /* unreadable file — tolerated */ }
        return results;
    }
}
