/*
 * Serves media files and maintains theme media for the browser form. Requests to the media virtual
 * host are answered from files in the media directory, with byte-range support so players can
 * seek. ExtractLocalMediaFileName maps such URLs back to file names and is shared by validation,
 * cleanup, theme export and per-site theming. The shared state is the active theme JSON in
 * _activeThemeNode: ValidateAndSanitizeActiveThemeMedia repairs broken background references and
 * saves the theme, CleanupUnusedMedia deletes files the theme no longer names, and export and
 * import move media in and out of a portable file as Base64. Results reach the UI through
 * PostToChrome messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MythrilBrowser;

internal sealed partial class BrowserForm : Form
{

    /// <summary>
    /// Handles web resource requests for the media virtual host by reading the file from disk and
    /// building the whole response in memory. Requests for other hosts are left alone because no
    /// Response is set. Any exception is swallowed, which also leaves the request without a custom
    /// response.
    /// </summary>
    private void OnMediaResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // A range with no explicit end is capped at 4 MiB, and a file too large for a full
        // response sends only its first 4 MiB.
        const long rangeChunkBytes = 4L * 1024 * 1024;
        // Files up to 24 MiB are answered whole with 200 when no Range header arrives. Larger
        // files get a 206 with the first chunk, so the player follows up with range requests.
        const long fullResponseMaxBytes = 24L * 1024 * 1024;

        // The environment creates every response object, so nothing can be answered before it
        // exists.
        if (_env is null) return;
        try
        {
            var uri = new Uri(e.Request.Uri);
            if (!uri.Host.Equals(MediaVirtualHost, StringComparison.OrdinalIgnoreCase)) return;

            // The path is unescaped so that escaped names in virtual URLs, such as spaces or
            // non-ASCII characters, map back to the real file name.
            var relativePath = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            if (string.IsNullOrWhiteSpace(relativePath)) return;

            var basePath = Path.GetFullPath(_mediaDir);
            // Combining and then normalising resolves any '..' segments. The prefix check below
            // includes the trailing separator, so only files strictly inside the media directory
            // pass; the directory itself and a sibling such as 'media2' fail.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            if (!fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(fullPath))
            {
                // A file outside the folder and a missing file both get an empty 404. The CORS
                // header lets pages on other origins see the status.
                e.Response = _env.CreateWebResourceResponse(
                    new MemoryStream(), 404, "Not Found",
                    "Access-Control-Allow-Origin: *");
                return;
            }

            var mimeType = GetMediaMimeType(fullPath);
            var info = new FileInfo(fullPath);
            // The ETag is the size and the last-write ticks in hex, quoted; for example, a
            // 255-byte file gives a tag starting with "ff-. Any rewrite of the file changes it.
            var etag = $"\"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}\"";
            // Format "R" gives the RFC 1123 date form that HTTP headers use.
            var lastModified = info.LastWriteTimeUtc.ToString("R");

            // FileShare.ReadWrite lets the file be read even while another handle has it open for
            // writing.
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var totalLen = stream.Length;

            string? rangeHeader = null;
            // Contains is checked before GetHeader is called. If reading the header fails, the
            // request is treated as having no range.
            if (e.Request.Headers.Contains("Range"))
            {
                try { rangeHeader = e.Request.Headers.GetHeader("Range"); } catch { }
            }

            // Only the first range in a bytes= header is honoured. An empty file skips range
            // handling and falls through to the full-response path.
            if (!string.IsNullOrWhiteSpace(rangeHeader) &&
                rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) &&
                totalLen > 0)
            {
                // For example, 'bytes=100-199, 300-399' becomes parts ['100','199']. A value
                // without a dash leaves one part, and the whole file, 0 to totalLen-1, is then
                // used.
                var parts = rangeHeader.Substring(6).Split(',')[0].Trim().Split('-');
                long start = 0;
                long end = totalLen - 1;
                if (parts.Length == 2)
                {
                    // The suffix form '-N' asks for the last N bytes. With totalLen 1000,
                    // 'bytes=-300' gives start 700 and end 999; an N larger than the file clamps
                    // start to 0.
                    if (string.IsNullOrEmpty(parts[0]) && long.TryParse(parts[1], out var suffixLength))
                    {
                        start = Math.Max(0, totalLen - suffixLength);
                    }
                    else
                    {
                        // An unparsable start leaves start at 0, because TryParse writes 0 on
                        // failure.
                        long.TryParse(parts[0], out start);
                        // An explicit end is clamped to the last byte. An open end such as
                        // 'bytes=5000000-' on a 10,000,000-byte file becomes 5000000-9194303, a 4
                        // MiB chunk, so one request does not buffer the whole remainder.
                        if (!string.IsNullOrEmpty(parts[1]) && long.TryParse(parts[1], out var requestedEnd))
                            end = Math.Min(totalLen - 1, requestedEnd);
                        else
                            end = Math.Min(totalLen - 1, start + rangeChunkBytes - 1);
                    }
                }

                // A start past the end, or an end before the start such as 'bytes=500-100', gets a
                // 416 whose Content-Range carries the total size.
                if (start < 0 || start >= totalLen || end < start)
                {
                    e.Response = _env.CreateWebResourceResponse(
                        new MemoryStream(), 416, "Range Not Satisfiable",
                        $"Content-Range: bytes */{totalLen}\r\nAccess-Control-Allow-Origin: *");
                    return;
                }

                // The whole range is held in memory. Its size is bounded by the file size, or by 4
                // MiB for open-ended ranges.
                var buffer = new byte[end - start + 1];
                stream.Seek(start, SeekOrigin.Begin);
                int read = 0;
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full or the stream ends.
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The headers report what was actually read. If the file shrank after its length
                // was taken, Content-Range and Content-Length still agree with the body.
                long actualEnd = start + read - 1;

                // Wraps only the filled part of the buffer, read-only. The file stream is disposed
                // when the method returns, so the response does not depend on it.
                var partial = new MemoryStream(buffer, 0, read, false);
                var partialHeaders =
                    $"Content-Type: {mimeType}\r\n" +
                    "Accept-Ranges: bytes\r\n" +
                    $"Content-Range: bytes {start}-{actualEnd}/{totalLen}\r\n" +
                    $"Content-Length: {read}\r\n" +
                    $"ETag: {etag}\r\n" +
                    $"Last-Modified: {lastModified}\r\n" +
                    "Access-Control-Allow-Origin: *\r\n" +
                    "Cache-Control: public, max-age=3600";
                e.Response = _env.CreateWebResourceResponse(partial, 206, "Partial Content", partialHeaders);
                return;
            }

            if (totalLen <= fullResponseMaxBytes)
            {
                // The capacity is set to the file length, which fits an int because of the 24 MiB
                // limit. Position is reset so the response starts at byte 0.
                var full = new MemoryStream((int)totalLen);
                stream.CopyTo(full);
                full.Position = 0;
                var fullHeaders =
                    $"Content-Type: {mimeType}\r\n" +
                    "Accept-Ranges: bytes\r\n" +
                    $"Content-Length: {totalLen}\r\n" +
                    $"ETag: {etag}\r\n" +
                    $"Last-Modified: {lastModified}\r\n" +
                    "Access-Control-Allow-Origin: *\r\n" +
                    "Cache-Control: public, max-age=3600";
                e.Response = _env.CreateWebResourceResponse(full, 200, "OK", fullHeaders);
            }
            else
            {
                // The head of a large file is read with a single call, and Content-Range is built
                // from the count that call returned. For example, a 100,000,000-byte file gives
                // 0-4194303.
                var head = new byte[Math.Min(totalLen, rangeChunkBytes)];
                int headRead = stream.Read(head, 0, head.Length);
                var headStream = new MemoryStream(head, 0, headRead, false);
                var headHeaders =
                    $"Content-Type: {mimeType}\r\n" +
                    "Accept-Ranges: bytes\r\n" +
                    $"Content-Range: bytes 0-{headRead - 1}/{totalLen}\r\n" +
                    $"Content-Length: {headRead}\r\n" +
                    $"ETag: {etag}\r\n" +
                    $"Last-Modified: {lastModified}\r\n" +
                    "Access-Control-Allow-Origin: *\r\n" +
                    "Cache-Control: public, max-age=3600";
                e.Response = _env.CreateWebResourceResponse(headStream, 206, "Partial Content", headHeaders);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps a media virtual-host URL to a bare file name in the media directory, using the same
    /// unescape and containment rules as the request handler. Returns null for blank, unparsable,
    /// other-host or escaping URLs. A name in a subfolder comes back without its folder.
    /// </summary>
    private string? ExtractLocalMediaFileName(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var uri = new Uri(url);
            if (!uri.Host.Equals(MediaVirtualHost, StringComparison.OrdinalIgnoreCase)) return null;
            var relativePath = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            var basePath = Path.GetFullPath(_mediaDir);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            if (!fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return Path.GetFileName(fullPath);
        }
        catch { return null; }
    }

    /// <summary>
    /// Checks the active theme's current background media against the disk and downgrades the
    /// background when the file is unusable. The theme is saved only if something changed. Sounds,
    /// fonts and wallpapers are not checked here.
    /// </summary>
    private void ValidateAndSanitizeActiveThemeMedia()
    {
        if (_activeThemeNode is not JsonObject themeObj) return;
        if (themeObj["background"] is not JsonObject bgObj) return;

        var bgType = bgObj["type"]?.GetValue<string>() ?? "solid";
        bool changed = false;

        if (bgType == "video" && bgObj["video"] is JsonObject vidObj)
        {
            var name = ExtractLocalMediaFileName(vidObj["src"]?.GetValue<string>());
            string? localPath = name != null ? Path.Combine(_mediaDir, name) : null;
            // A video counts as broken when its src is not a local media URL, the file is missing
            // or empty, or its MP4 boxes run past the end of the file.
            bool corrupted = localPath == null || !File.Exists(localPath) || new FileInfo(localPath).Length <= 0;
            if (!corrupted && IsMp4Truncated(localPath!, out _, out _))
            {
                corrupted = true;
            }

            if (corrupted)
            {
                // Clearing src and name keeps the broken video from being referenced again.
                vidObj["src"] = "";
                vidObj["name"] = "";
                // Attempt fallback to static image if available, otherwise solid.
                string? imgName = null;
                if (bgObj["image"] is JsonObject img)
                {
                    imgName = ExtractLocalMediaFileName(img["src"]?.GetValue<string>());
                }
                // The image fallback is used only when the stored image is a local media file that
                // still exists. A remote image URL falls through to solid.
                if (imgName != null && File.Exists(Path.Combine(_mediaDir, imgName)))
                {
                    bgObj["type"] = "image";
                }
                else
                {
                    bgObj["type"] = "solid";
                }
                changed = true;
            }
        }
        else if (bgType == "image" && bgObj["image"] is JsonObject imgObj)
        {
            var name = ExtractLocalMediaFileName(imgObj["src"]?.GetValue<string>());
            // Unlike video, an image that is not a local media URL is left alone. Only a local
            // reference to a missing file is reset to solid.
            if (name != null && !File.Exists(Path.Combine(_mediaDir, name)))
            {
                imgObj["src"] = "";
                imgObj["name"] = "";
                bgObj["type"] = "solid";
                changed = true;
            }
        }

        if (changed)
        {
            try
            {
                // A failed save is ignored, and the in-memory theme stays repaired.
                AtomicStorage.WriteText(_activeThemePath, _activeThemeNode.ToJsonString());
            }
            catch { }
        }
    }

    /// <summary>
    /// Deletes every file in the media directory that the active theme does not reference. Only the
    /// media of the current background type, the sound files, the site-theme wallpapers and the
    /// custom font count as in use. When there is no active theme object, no name is marked as used
    /// and every file is removed.
    /// </summary>
    private void CleanupUnusedMedia()
    {
        try
        {
            if (!Directory.Exists(_mediaDir)) return;

            // Case-insensitive, to match the OrdinalIgnoreCase comparisons used for media paths
            // elsewhere.
            var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_activeThemeNode is JsonObject themeObj)
            {
                // 1. Background & Video
                if (themeObj["background"] is JsonObject bgObj)
                {
                    var bgType = bgObj["type"]?.GetValue<string>() ?? "solid";
                    if (bgType == "image" && bgObj["image"] is JsonObject img)
                    {
                        if (ExtractLocalMediaFileName(img["src"]?.GetValue<string>()) is { } name) usedFileNames.Add(name);
                    }
                    else if (bgType == "video" && bgObj["video"] is JsonObject vid)
                    {
                        if (ExtractLocalMediaFileName(vid["src"]?.GetValue<string>()) is { } name) usedFileNames.Add(name);
                    }
                }

                // 2. Sounds
                if (themeObj["sounds"] is JsonObject soundObj && soundObj["files"] is JsonObject filesObj)
                {
                    foreach (var kvp in filesObj)
                    {
                        if (kvp.Value is JsonObject fileObj && ExtractLocalMediaFileName(fileObj["src"]?.GetValue<string>()) is { } name)
                        {
                            usedFileNames.Add(name);
                        }
                    }
                }

                // 3. Site Themes Wallpapers
                if (themeObj["siteThemes"] is JsonArray siteThemesArr)
                {
                    foreach (var entry in siteThemesArr)
                    {
                        if (entry is JsonObject entryObj && ExtractLocalMediaFileName(entryObj["wallpaperUrl"]?.GetValue<string>()) is { } name)
                        {
                            usedFileNames.Add(name);
                        }
                    }
                }

                // 4. Custom Font
                if (themeObj["layout"] is JsonObject layObj && ExtractLocalMediaFileName(layObj["customFontUrl"]?.GetValue<string>()) is { } fontName)
                {
                    usedFileNames.Add(fontName);
                }
            }

            // Clean orphan files
            foreach (var file in Directory.EnumerateFiles(_mediaDir))
            {
                var fileName = Path.GetFileName(file);
                if (!usedFileNames.Contains(fileName))
                {
                    // A file that cannot be deleted is skipped, so the remaining files are still
                    // processed.
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks the top-level boxes of an MP4 or QuickTime file, each starting with a 4-byte
    /// big-endian size and a 4-byte type. It reports truncation when a box claims more bytes than
    /// the file holds; other extensions and read errors return false. For example, a 1000-byte file
    /// with a 24-byte box followed by one sized 2000 returns true, with expected 2024 and actual
    /// 1000.
    /// </summary>
    private static bool IsMp4Truncated(string filePath, out long expectedTotalBytes, out long actualBytes)
    {
        expectedTotalBytes = 0;
        actualBytes = 0;
        try
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext != ".mp4" && ext != ".m4v" && ext != ".mov") return false;

            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            actualBytes = fs.Length;
            long offset = 0;
            byte[] header = new byte[16];

            // The walk stops once fewer than 8 bytes remain, because no box header fits there.
            while (offset + 8 <= actualBytes)
            {
                fs.Seek(offset, SeekOrigin.Begin);
                if (fs.Read(header, 0, 8) < 8) break;

                uint size32 = ((uint)header[0] << 24) | ((uint)header[1] << 16) | ((uint)header[2] << 8) | (uint)header[3];
                long len = size32;

                // Size 0 means the box runs to the end of the file, so nothing after it can be
                // checked.
                if (size32 == 0) break;
                // Size 1 means the real size follows as a 64-bit big-endian value in the next 8
                // bytes. It is clamped to long.MaxValue so it stays a valid signed length.
                if (size32 == 1)
                {
                    if (offset + 16 > actualBytes || fs.Read(header, 8, 8) < 8) break;
                    ulong size64 = 0;
                    for (int i = 8; i < 16; i++)
                    {
                        size64 = (size64 << 8) | header[i];
                    }
                    len = (long)Math.Min(size64, (ulong)long.MaxValue);
                }

                // A size below the 8-byte header would make the walk stall or loop, so scanning
                // stops without reporting truncation.
                if (len < 8) break;
                if (offset + len > actualBytes)
                {
                    expectedTotalBytes = offset + len;
                    return true;
                }
                offset += len;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Chooses the Content-Type from the lowercased extension. Anything not listed is served as
    /// application/octet-stream.
    /// </summary>
    private static string GetMediaMimeType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".mp4" or ".m4v" => "video/mp4",
            ".webm" => "video/webm",
            ".ogv" => "video/ogg",
            ".mov" => "video/quicktime",
            ".mkv" => "video/x-matroska",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".ttf" => "font/ttf",
            ".otf" => "font/otf",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };
    }

    // ---------------- Download dir -----------------

    private void HandlePickDownloadDir()
    {
        // Shows a folder picker. On cancel the current download folder is kept; otherwise the new
        // path is stored and sent back to the UI.
        using var dialog = new FolderBrowserDialog { Description = "İndirme klasörünü seçin" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _downloadDir = dialog.SelectedPath;
        PostToChrome(new { type = "downloadDirPicked", path = _downloadDir });
    }

    // ---------------- Default association -----------------

    private void RegisterMythrilthemAssociation()
    {
        try
        {
            // Registers the theme file extension for the current user only. The extension key
            // points to a ProgID whose open command runs this executable with the file as %1, both
            // quoted so paths with spaces survive. An unknown process path returns without any
            // notice, while registry failures post a failure notice.
            var exe = Environment.ProcessPath ?? "";
            if (string.IsNullOrEmpty(exe)) return;
            using var ext = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.mythrilthem");
            ext.SetValue("", "Mythril.ThemeFile");
            using var cmd = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\Mythril.ThemeFile\shell\open\command");
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            PostToChrome(new { type = "notify", message = ".mythrilthem uzantısı Mythril ile ilişkilendirildi." });
        }
        catch
        {
            PostToChrome(new { type = "notify", message = "Uzantı kaydı yapılamadı." });
        }
    }

    /// <summary>
    /// Scope "history" clears the in-memory list, its file, and the WebView's browsing and download
    /// history. Any other scope, null included, clears cookies, all site storage and the disk
    /// cache. The UI is resynced and notified even when no WebView profile is available.
    /// </summary>
    private async Task HandleClearBrowsingDataAsync(string? scope)
    {
        if (scope == "history")
        {
            _history.Clear();
            try { if (File.Exists(_historyPath)) File.Delete(_historyPath); } catch { }
        }
        if (_chromeView.CoreWebView2?.Profile is { } profile)
        {
            var kinds = scope == "history"
                ? CoreWebView2BrowsingDataKinds.BrowsingHistory | CoreWebView2BrowsingDataKinds.DownloadHistory
                : CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.DiskCache;
            await profile.ClearBrowsingDataAsync(kinds);
        }
        SyncStateToChrome();
        PostToChrome(new { type = "notify", message = scope == "history" ? "Geçmiş temizlendi." : "Çerezler ve site verileri temizlendi." });
    }

    private string ExtractEmbeddedUi()
    {
        // Writes the three embedded UI files into the data folder on every call, overwriting
        // earlier copies, and returns that folder. A missing resource is skipped rather than
        // failing.
        var dir = Path.Combine(_dataDir, "ui");
        Directory.CreateDirectory(dir);
        var asm = typeof(BrowserForm).Assembly;
        foreach (var (resource, file) in new[]
        {
            ("Mythril.ui.index.html", "index.html"),
            ("Mythril.ui.mythril.css", "mythril.css"),
            ("Mythril.ui.mythril.js", "mythril.js")
        })
        {
            using var stream = asm.GetManifestResourceStream(resource);
            if (stream is null) continue;
            using var output = File.Create(Path.Combine(dir, file));
            stream.CopyTo(output);
        }
        return dir;
    }

    /// <summary>
    /// Saves the theme JSON sent by the UI to a file the user picks, embedding local media through
    /// LoadMediaEmbed from the same four places CleanupUnusedMedia scans. JSON that is not an
    /// object is written as received. Any failure, including null input, posts a failure notice.
    /// </summary>
    private void HandleSaveThemeDialog(string? rawJson)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Taşınabilir tema dosyasını kaydet",
            Filter = "Mythril Tema (*.mythrilthem)|*.mythrilthem",
            DefaultExt = "mythrilthem",
            FileName = "tema.mythrilthem"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Medya dosyalarını (video/resim/ses/font/duvar kağıdı) gömülü olarak paketle; arkadaşların
            // eski paylaşımlar gibi boş ekran görmemesi için tüm yerel medyalar Base64 olarak paket içine alınır.
            JsonNode? parsed = JsonNode.Parse(rawJson!);
            // The stats and holder are passed by ref so that LoadMediaEmbed can update the count,
            // the large-file flag and the embedded object across calls.
            var stats = new EmbeddedStats { embeddedCount = 0, skippedLarge = false };
            if (parsed is JsonObject themeObj)
            {
                var holder = new EmbeddedHolder { embedded = new JsonObject() };

                // 1. Background (image/video)
                if (themeObj["background"] is JsonObject bgObj)
                {
                    var bgType = bgObj["type"]?.GetValue<string>() ?? "solid";
                    if (bgType == "image" && bgObj["image"] is JsonObject imgObj)
                        LoadMediaEmbed(imgObj["src"]?.GetValue<string>(), ref stats, ref holder);
                    else if (bgType == "video" && bgObj["video"] is JsonObject vidObj)
                        LoadMediaEmbed(vidObj["src"]?.GetValue<string>(), ref stats, ref holder);
                }

                // 2. Sounds
                if (themeObj["sounds"] is JsonObject soundObj && soundObj["files"] is JsonObject filesObj)
                {
                    foreach (var kvp in filesObj)
                    {
                        if (kvp.Value is JsonObject fileObj)
                            LoadMediaEmbed(fileObj["src"]?.GetValue<string>(), ref stats, ref holder);
                    }
                }

                // 3. Site Themes Wallpapers
                if (themeObj["siteThemes"] is JsonArray siteThemesArr)
                {
                    foreach (var entry in siteThemesArr)
                    {
                        if (entry is JsonObject entryObj)
                            LoadMediaEmbed(entryObj["wallpaperUrl"]?.GetValue<string>(), ref stats, ref holder);
                    }
                }

                // 4. Custom Font
                if (themeObj["layout"] is JsonObject layObj)
                    LoadMediaEmbed(layObj["customFontUrl"]?.GetValue<string>(), ref stats, ref holder);

                // embeddedMedia is added only when at least one file was embedded, so a theme
                // without local media is saved without it.
                if (stats.embeddedCount > 0)
                    themeObj["embeddedMedia"] = holder.embedded;

                AtomicStorage.WriteText(dialog.FileName, themeObj.ToJsonString());
            }
            else
            {
                AtomicStorage.WriteText(dialog.FileName, rawJson ?? "");
            }

            // The notice adds the embedded count and, when skippedLarge is set, a note that a file
            // over 64 MB was left out.
            string msg = stats.embeddedCount > 0 ? $" ({stats.embeddedCount} medya gömüldü)" : "";
            if (stats.skippedLarge) msg += " — 64 MB üstü dosya atlandı";
            PostToChrome(new { type = "notify", message = "Taşınabilir paket kaydedildi: " + Path.GetFileName(dialog.FileName) + msg });
        }
        catch
        {
            PostToChrome(new { type = "notify", message = "Tema paketi kaydedilemedi." });
        }
    }

    /// <summary>
    /// Paketin içindeki Base64 gömülü tüm medyaları (Resim, Video, Ses, Yazı Tipi, Duvar Kağıdı) diskine geri çıkarır
    /// ve URL'lerini karşılayan mythril.media URL'leri ile değiştirir.
    /// </summary>
    private bool ExtractEmbeddedMediaFromTheme(JsonNode themeNode)
    {
        // Writes each Base64 entry under embeddedMedia to a new file in the media directory, then
        // rewrites the theme's media references through RemapMediaReference and removes
        // embeddedMedia. Returns true only if at least one file was written. An entry that fails
        // to decode or write is skipped.
        var state = new MediaRemapState { Owner = this };
        if (themeNode is not JsonObject themeObj) return false;
        if (themeObj["embeddedMedia"] is not JsonObject embeddedObj || embeddedObj.Count == 0) return false;

        state.remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int counter = 0;

        foreach (var kvp in embeddedObj)
        {
            try
            {
                if (kvp.Value is not JsonObject fileObj) continue;
                var b64 = fileObj["data"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(b64)) continue;

                var bytes = Convert.FromBase64String(b64);
                // GetFileName strips any folder part from the key, and the numeric prefix keeps
                // the result a plain name inside the media directory.
                var safeName = Path.GetFileName(kvp.Key);
                // Names are made unique with a millisecond timestamp plus a counter. With
                // timestamp T and entries a.png and b.mp3, the files become T-a.png and
                // (T+1)-b.mp3, so two entries with the same name in one import still get separate
                // files.
                var uniqueName = $"{timestamp + counter++}-{safeName}";
                var fullPath = Path.Combine(_mediaDir, uniqueName);

                File.WriteAllBytes(fullPath, bytes);
                var virtualUrl = $"https://{MediaVirtualHost}/{Uri.EscapeDataString(uniqueName)}";
                // The map is keyed by the original embeddedMedia key and holds the virtual URL
                // that the request handler serves.
                state.remapped[kvp.Key] = virtualUrl;
            }
            catch { }
        }

        // Remap in background
        if (themeObj["background"] is JsonObject bgObj)
        {
            RemapMediaReference(bgObj["image"] as JsonObject, "src", ref state);
            RemapMediaReference(bgObj["video"] as JsonObject, "src", ref state);
        }

        if (themeObj["sounds"] is JsonObject soundObj && soundObj["files"] is JsonObject filesObj)
        {
            foreach (var kvp in filesObj)
                RemapMediaReference(kvp.Value as JsonObject, "src", ref state);
        }

        if (themeObj["siteThemes"] is JsonArray siteThemesArr)
        {
            foreach (var entry in siteThemesArr)
                RemapMediaReference(entry as JsonObject, "wallpaperUrl", ref state);
        }

        RemapMediaReference(themeObj["layout"] as JsonObject, "customFontUrl", ref state);

        // embeddedMedia is dropped even if some entries failed, so the theme no longer carries the
        // Base64 payload.
        themeObj.Remove("embeddedMedia");
        return state.remapped.Count > 0;
    }

    /// <summary>
    /// Reapplies site themes one at a time, in tab order, to each awake tab that has a live WebView
    /// and a URL.
    /// </summary>
    private async Task ApplySiteThemesToOpenTabsAsync()
    {
        foreach (var tab in _tabs)
        {
            if (tab.Sleeping) continue;
            if (tab.View?.CoreWebView2 is null) continue;
            if (string.IsNullOrEmpty(tab.Url)) continue;
            await ApplySiteThemeToTabAsync(tab);
        }
    }

    /// <summary>
    /// Aynı ada sahip site temasını arka planda bulup tek sekmeye uygular;
    /// bulamazsa varsayılan (şeffaf) temaya döner.
    /// </summary>
    private async Task ApplySiteThemeToTabAsync(BrowserTab tab)
    {
        // Finds the first enabled site-theme entry whose host equals the tab's host or is a parent
        // domain of it. Entry example.com matches news.example.com but not badexample.com, because
        // the suffix test requires a leading dot. An entry without an enabled flag counts as
        // enabled.
        if (tab.View?.CoreWebView2 is null || string.IsNullOrEmpty(tab.Url)) return;
        var host = TryExtractHost(tab.Url);
        if (string.IsNullOrEmpty(host)) return;

        JsonObject? match = null;
        if (_activeThemeNode is JsonObject themeObj && themeObj["siteThemes"] is JsonArray sites)
        {
            foreach (var node in sites)
            {
                if (node is JsonObject entry)
                {
                    bool enabled = entry["enabled"]?.GetValue<bool>() ?? true;
                    var siteHost = (entry["host"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                    if (!enabled || string.IsNullOrEmpty(siteHost)) continue;
                    if (host == siteHost || host.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase))
                    {
                        match = entry;
                        break;
                    }
                }
            }
        }

        // Script and file errors are swallowed, so one failing tab does not stop
        // ApplySiteThemesToOpenTabsAsync.
        try
        {
            if (match is null)
            {
                await tab.View.CoreWebView2.ExecuteScriptAsync(
                    AdBlocker.BuildSiteThemeScript(false, null, null, null, null, 0, null, null));
                return;
            }

            // Colours are passed only when useColors is true; otherwise all three stay null. The
            // wallpaper dim defaults to 0.45 when it is absent.
            string? accent = (match["useColors"]?.GetValue<bool>()) == true ? match["accent"]?.GetValue<string>() : null;
            string? bgColor = (match["useColors"]?.GetValue<bool>()) == true ? match["bgColor"]?.GetValue<string>() : null;
            string? textColor = (match["useColors"]?.GetValue<bool>()) == true ? match["textColor"]?.GetValue<string>() : null;
            double dim = match["wallpaperDim"]?.GetValue<double>() ?? 0.45;
            string? css = match["customCss"]?.GetValue<string>();
            string? fontPreset = match["fontPreset"]?.GetValue<string>();
            // Only the three preset keys map to font stacks; any other value passes null.
            string? fontStack = fontPreset switch
            {
                "segoe" => "'Segoe UI Variable Text', 'Segoe UI', sans-serif",
                "serif" => "Georgia, Cambria, 'Times New Roman', serif",
                "mono" => "'Cascadia Code', Consolas, monospace",
                _ => null
            };

            // A local wallpaper of up to 18 MiB is read and inlined into the script as a Base64
            // data URL with its MIME type. A missing or larger file sends no wallpaper, and remote
            // wallpaper URLs are not passed at all.
            string? wallpaperDataUrl = null;
            var localWallpaper = ExtractLocalMediaFileName(match["wallpaperUrl"]?.GetValue<string>());
            if (localWallpaper is not null)
            {
                var localPath = Path.Combine(_mediaDir, localWallpaper);
                if (File.Exists(localPath) && new FileInfo(localPath).Length <= 18L * 1024 * 1024)
                {
                    var mime = GetMediaMimeType(localPath);
                    wallpaperDataUrl = $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(localPath))}";
                }
            }

            await tab.View.CoreWebView2.ExecuteScriptAsync(
                AdBlocker.BuildSiteThemeScript(true, accent, bgColor, textColor, wallpaperDataUrl, dim, fontStack, css));
        }
        catch
        {
        }
    }
}
