/*
 * Handles the file dialogs behind theme opening, media picking, profile bundles and the Gecko
 * engine. Picked media are stored in the media folder under a time-prefixed name, optionally
 * scaled down to 4K, and the chrome page receives a URL on the media virtual host. Export zips the
 * chosen profile files and media under their paths relative to the data folder. Import writes the
 * entries back to those paths, reloads settings, lists and workspaces, and pushes state to the
 * chrome page. The Gecko handlers write the theme into a profile folder, and launching starts the
 * executable named by MYTHRIL_GECKO_PATH with that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace MythrilBrowser;

internal sealed partial class BrowserForm : Form
{
    // The bundle option that selects each profile file; "media" selects the media folder.
    private static readonly (string Option, string File)[] ProfileBundleFiles =
    {
        ("settings", "settings.json"), ("theme", "active-theme.json"), ("bookmarks", "bookmarks.json"),
        ("sidebar", "sidebar-apps.json"), ("workspaces", "session.json")
    };

    private void HandleOpenThemeDialog()
    {
        using var dialog = new OpenFileDialog { Title = "Tema dosyası aç", Filter = "Mythril Tema (*.mythrilthem)|*.mythrilthem" };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenThemeFile(dialog.FileName);
    }

    private void HandlePickFile(string target, bool auto4K)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Medya dosyası seç",
            Filter = "Medya (resim, video, ses, yazı tipi)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.mp4;*.webm;*.mp3;*.wav;*.ogg;*.m4a;*.ttf;*.otf;*.woff;*.woff2|Tüm dosyalar|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The millisecond prefix keeps two picks of the same file name apart, for example
            // <ms>-photo.jpg.
            var name = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Path.GetFileName(dialog.FileName)}";
            var dest = Path.Combine(_mediaDir, name);
            // Without auto4K, or when the image needs no scaling or cannot be loaded as an image,
            // the file is copied unchanged.
            if (!auto4K || !TrySaveScaledTo4K(dialog.FileName, dest)) File.Copy(dialog.FileName, dest);
            // The name is escaped for the URL, so a space becomes %20. target is sent back
            // unchanged with the result.
            PostToChrome(new { type = "filePicked", target, url = $"https://{MediaVirtualHost}/{Uri.EscapeDataString(name)}", name });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Media", "Picked file could not be stored", ex);
            PostToChrome(new { type = "notify", message = "Dosya medya klasörüne kopyalanamadı." });
        }
    }

    /// <summary>
    /// An image larger than 3840x2160 is scaled down to fit inside it and saved in its own format.
    /// Returns false for a smaller image or a file that is not an image, which is then copied as it is.
    /// </summary>
    private static bool TrySaveScaledTo4K(string source, string dest)
    {
        Image image;
        // Any failure to load the file counts as not an image, so the caller falls back to a plain
        // copy.
        try { image = Image.FromFile(source); }
        catch { return false; }
        using (image)
        {
            // Scaling by the smaller ratio keeps the aspect ratio. For example, 7680x4320 gives
            // min(0.5, 0.5), which is 3840x2160, and 5000x1000 gives min(0.768, 2.16), which is
            // 3840x768.
            double scale = Math.Min(3840.0 / image.Width, 2160.0 / image.Height);
            // An image already within both limits is left for a plain copy, so nothing is ever
            // enlarged.
            if (scale >= 1) return false;
            // Math.Max stops a very thin image from being truncated to a zero width or height.
            using var scaled = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            // RawFormat keeps the source format, which matches the original extension kept in
            // dest.
            scaled.Save(dest, image.RawFormat);
            return true;
        }
    }

    private void HandleExportProfileBundle(JsonElement root)
    {
        // The parts come from root.options (or root itself); an absent part is included.
        var options = root.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Object ? o : root;
        // Only an explicit JSON false leaves a part out. A missing property, true, or any other
        // value includes it.
        bool Wants(string part) => !options.TryGetProperty(part, out var v) || v.ValueKind != JsonValueKind.False;
        using var dialog = new SaveFileDialog
        {
            Title = "Profil paketini dışa aktar",
            Filter = "Mythril profil paketi (*.zip)|*.zip",
            DefaultExt = "zip",
            FileName = "mythril-profil.zip"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var names = ProfileBundleFiles.Where(f => Wants(f.Option)).Select(f => f.File).ToList();
            if (Wants("media")) names.AddRange(Directory.GetFiles(_mediaDir).Select(f => "media/" + Path.GetFileName(f)));
            using (var zip = new ZipArchive(File.Create(dialog.FileName), ZipArchiveMode.Create))
            {
                // Listed files that do not exist on disk, such as one never saved, are left out of
                // the zip.
                foreach (var name in names.Where(n => File.Exists(DataFile(n))))
                {
                    // Each entry name is the file's path relative to the data folder, so import
                    // can restore it to the same place.
                    using var entry = zip.CreateEntry(name).Open();
                    using var file = File.OpenRead(DataFile(name));
                    file.CopyTo(entry);
                }
            }
            PostToChrome(new { type = "notify", message = "Profil paketi kaydedildi: " + Path.GetFileName(dialog.FileName) });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Profile", "Profile bundle export failed", ex);
            PostToChrome(new { type = "notify", message = "Profil paketi kaydedilemedi." });
        }
    }

    /// <summary>Entries whose destination would fall outside the profile folder are skipped.</summary>
    private void HandleImportProfileBundle()
    {
        using var dialog = new OpenFileDialog { Title = "Profil paketini içe aktar", Filter = "Mythril profil paketi (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The trailing separator stops a sibling folder whose name merely begins with the data
            // folder's name from passing the check below.
            var baseDir = Path.GetFullPath(_dataDir) + Path.DirectorySeparatorChar;
            using (var zip = new ZipArchive(File.OpenRead(dialog.FileName), ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                    // Directory entries (empty Name) and entries that resolve outside the data
                    // folder, such as ../x, are skipped. The comparison is case-sensitive.
                    if (entry.Name.Length == 0 || !dest.StartsWith(baseDir, StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    using var source = entry.Open();
                    // File.Create overwrites an existing file at the destination.
                    using var file = File.Create(dest);
                    source.CopyTo(file);
                }
            }
            // State is reloaded only after every entry is written, so the reload sees the whole
            // bundle. Passing true to the sync below asks for a full state refresh.
            ReloadImportedProfileState();
            SyncStateToChrome(true);
            PostToChrome(new { type = "notify", message = "Profil paketi içe aktarıldı." });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Profile", "Profile bundle import failed", ex);
            PostToChrome(new { type = "notify", message = "Profil paketi içe aktarılamadı." });
        }
    }

    /// <summary>
    /// Re-reads what a bundle carries. Open tabs stay; the bundle's workspaces replace those with
    /// the same id and the others are kept, so no open tab loses its workspace.
    /// </summary>
    private void ReloadImportedProfileState()
    {
        // Sidebar app views are disposed and no app stays active, since the reloaded list may not
        // hold the same apps.
        foreach (var app in _sidebarApps) app.View?.Dispose();
        _activeSidebarAppId = "";
        LoadSettingsThemeAndLists();
        ApplyLiveWebViewSettings();
        // A missing session.json gives an empty list, which leaves the current workspaces as they
        // are.
        var imported = ReadNode(DataFile("session.json"))?["workspaces"].Deserialize<List<WorkspaceItem>>() ?? new();
        // For example, current workspaces A and B with imported B' and C give B', C, A.
        _workspaces = imported.Concat(_workspaces.Where(w => imported.All(i => i.Id != w.Id))).ToList();
        SaveSession();
        // Not awaited, so site themes are reapplied to the open tabs in the background.
        _ = ApplySiteThemesToOpenTabsAsync();
    }

    private void HandleExportGecko(JsonElement theme)
    {
        using var dialog = new FolderBrowserDialog { Description = "Gecko profilinin yazılacağı klasörü seçin" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            GeckoExporter.ExportToDirectory(theme, dialog.SelectedPath);
            PostToChrome(new { type = "notify", message = "Gecko profili dışa aktarıldı: " + dialog.SelectedPath });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Gecko", "Gecko export failed", ex);
            PostToChrome(new { type = "notify", message = "Gecko profili dışa aktarılamadı." });
        }
    }

    /// <summary>The Gecko browser's executable comes from MYTHRIL_GECKO_PATH.</summary>
    private void HandleLaunchExternalGecko(JsonElement theme)
    {
        var exe = Environment.GetEnvironmentVariable("MYTHRIL_GECKO_PATH");
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            PostToChrome(new { type = "notify", message = "Gecko tarayıcısı bulunamadı (MYTHRIL_GECKO_PATH)." });
            return;
        }
        try
        {
            var dir = Path.Combine(_dataDir, "gecko-profile");
            GeckoExporter.ExportToDirectory(theme, dir);
            // The quotes keep a data path containing spaces as one argument. The process handle is
            // disposed at once while the launched browser keeps running.
            Process.Start(new ProcessStartInfo(exe, $"-profile \"{dir}\" -no-remote") { UseShellExecute = false })?.Dispose();
            PostToChrome(new { type = "notify", message = "Gecko motoru başlatıldı." });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Gecko", "Gecko launch failed", ex);
            PostToChrome(new { type = "notify", message = "Gecko tarayıcısı başlatılamadı." });
        }
    }

    /// <summary>Without a theme in the message, Gecko gets the active theme.</summary>
    private void HandleSwitchEngine(string engine, JsonElement? theme)
    {
        // The engine choice is saved and a sync is scheduled even when the Gecko launch that
        // follows fails.
        SaveSetting("engine", engine);
        ScheduleAutoSync();
        // The active theme is serialized to a JsonElement so that the launcher gets the same type
        // whichever source the theme comes from.
        if (engine == "gecko") HandleLaunchExternalGecko(theme ?? JsonSerializer.SerializeToElement(_activeThemeNode));
    }
}
