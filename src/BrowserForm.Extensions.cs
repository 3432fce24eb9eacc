/*
 * Manages two kinds of add-ons. Local scripts and styles are copied into the extensions folder
 * under a fresh id and listed in extensions.json. Each one is registered in every open tab's
 * WebView as a document-created script, and the returned ids are kept in _extensionScriptIds so
 * they can be removed later. Chrome styles skip the tabs and are applied by
 * InjectChromeThemeCssExtensions. Store extensions are downloaded as CRX3 files, unpacked under
 * crx/<id>, loaded into the chrome view's profile and listed in crx-extensions.json, and they are
 * found again by manifest name to toggle or remove them. Every handler ends by saving its list and
 * syncing state to the chrome page.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace MythrilBrowser;

internal sealed partial class BrowserForm
{
    /// <summary>
    /// A single shared client serves all store downloads. The 30-second timeout turns a stalled
    /// download into an exception, which the install's catch handles.
    /// </summary>
    private static readonly HttpClient StoreHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Matches a standalone run of 32 letters from a to p, so a bare id and a store URL both give
    /// the id, and the first such run in the input wins.
    /// </summary>
    private static readonly Regex CrxIdRegex = new(@"\b[a-p]{32}\b");
    // "tabId/extensionId" -> the id AddScriptToExecuteOnDocumentCreatedAsync gave in that tab's view.
    private readonly Dictionary<string, string> _extensionScriptIds = new();

    /// <summary>
    /// Read on each use. The escaped query is appended directly, so the value must end where the
    /// query text belongs.
    /// </summary>
    private static string StoreSearchUrl => Environment.GetEnvironmentVariable("MYTHRIL_STORE_URL") ?? "https://chromewebstore.google.com/search/";
    private static string StoreUpdateUrl => Environment.GetEnvironmentVariable("MYTHRIL_STORE_UPDATE_URL") ?? "https://clients2.google.com/service/update2/crx";

    // ---------------- User scripts and styles -----------------

    /// <summary>A .js file is a user script, a .css file a page style; a name ending in .chrome.css styles the browser's own page.</summary>
    private async Task HandleAddExtensionDialogAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Uzantı ekle (kullanıcı betiği veya stili)",
            Filter = "Kullanıcı betiği veya stili (*.js;*.css)|*.js;*.css"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var name = Path.GetFileName(dialog.FileName);
        // Examples: dark.chrome.css is a chromeStyle, site.css is a style, and tweak.js is a
        // script. Any name not ending in .css counts as a script.
        bool css = name.EndsWith(".css", StringComparison.OrdinalIgnoreCase);
        var ext = new UserExtension
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Kind = !css ? "script" : name.EndsWith(".chrome.css", StringComparison.OrdinalIgnoreCase) ? "chromeStyle" : "style"
        };
        var dir = Path.Combine(_dataDir, "extensions");
        Directory.CreateDirectory(dir);
        // The copy is named by the new id rather than the picked file name, so two files with the
        // same name never collide, and removal can delete it as id.* without knowing its kind.
        File.Copy(dialog.FileName, Path.Combine(dir, ext.Id + (css ? ".css" : ".js")));
        _extensions.Add(ext);
        SaveJson(DataFile("extensions.json"), _extensions);
        // runNow is true, so pages already open get the extension at once. Chrome styles are
        // skipped in tabs and applied by the next call.
        foreach (var tab in _tabs) await AddExtensionToTabAsync(tab, ext, true);
        InjectChromeThemeCssExtensions();
        SyncStateToChrome(false);
    }

    private async Task HandleToggleExtensionAsync(string id, bool enabled)
    {
        var ext = _extensions.FirstOrDefault(e => e.Id == id);
        // An unknown id or an unchanged state returns early. A repeated enable would otherwise
        // register the script in each tab again and overwrite the stored id of the first
        // registration.
        if (ext == null || ext.Enabled == enabled) return;
        ext.Enabled = enabled;
        if (enabled)
            foreach (var tab in _tabs) await AddExtensionToTabAsync(tab, ext, true);
        else
            DropExtensionFromTabs(id);
        SaveJson(DataFile("extensions.json"), _extensions);
        InjectChromeThemeCssExtensions();
        SyncStateToChrome(false);
    }

    private void HandleRemoveExtension(string id)
    {
        var ext = _extensions.FirstOrDefault(e => e.Id == id);
        if (ext == null) return;
        DropExtensionFromTabs(id);
        _extensions.Remove(ext);
        // The id.* pattern catches both the .js and the .css copy. Directory.GetFiles throws if
        // the extensions folder does not exist.
        foreach (var file in Directory.GetFiles(Path.Combine(_dataDir, "extensions"), id + ".*")) File.Delete(file);
        SaveJson(DataFile("extensions.json"), _extensions);
        InjectChromeThemeCssExtensions();
        SyncStateToChrome(false);
    }

    /// <summary>Adds an enabled script or style to the tab's future pages and, with runNow, to its open page.</summary>
    private async Task AddExtensionToTabAsync(BrowserTab tab, UserExtension ext, bool runNow)
    {
        var core = tab.View?.CoreWebView2;
        // Disabled extensions, chrome styles and tabs whose WebView is not yet initialised get
        // nothing here.
        if (core == null || !ext.Enabled || ext.Kind == "chromeStyle") return;
        var code = ReadExtensionFile(ext.Id);
        // A document-created script runs before the page is parsed, so the style waits for the document.
        var script = ext.Kind == "script" ? code
            : $"(function(){{const f=()=>{{const s=document.createElement('style');s.textContent={JsonSerializer.Serialize(code)};document.head.appendChild(s);}};document.readyState==='loading'?document.addEventListener('DOMContentLoaded',f):f();}})();";
        // The id is stored under "tabId/extensionId" for DropExtensionFromTabs. A later call for
        // the same pair replaces the stored id.
        _extensionScriptIds[tab.Id + "/" + ext.Id] = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        // A document-created script only runs in documents created afterwards, so runNow also
        // executes it in the page that is already loaded.
        if (runNow) await core.ExecuteScriptAsync(script);
    }

    private void DropExtensionFromTabs(string id)
    {
        foreach (var tab in _tabs)
        {
            // Tabs without a WebView, or without a registration for this extension, are skipped.
            if (tab.View?.CoreWebView2 is not { } core || !_extensionScriptIds.TryGetValue(tab.Id + "/" + id, out var scriptId)) continue;
            // Unregistering only affects later documents, so a page already open keeps whatever
            // the script or style did to it.
            core.RemoveScriptToExecuteOnDocumentCreated(scriptId);
            _extensionScriptIds.Remove(tab.Id + "/" + id);
        }
    }

    // ---------------- Store extensions (CRX) -----------------

    /// <summary>The store's search page for the query opens in a new tab; an empty query does nothing.</summary>
    private async Task HandleStoreSearchAsync(string query)
    {
        if (!string.IsNullOrWhiteSpace(query)) await OpenInNewTabAsync(StoreSearchUrl + Uri.EscapeDataString(query.Trim()));
    }

    /// <summary>
    /// input is an extension id or a store URL holding one. The CRX3 file is downloaded, its header
    /// checked and skipped, and the zip unpacked into crx/&lt;id&gt; before the folder is loaded.
    /// </summary>
    private async Task HandleStoreInstallAsync(string input)
    {
        // A null input is treated as empty, fails the match and gets the same notice as text
        // without an id.
        var match = CrxIdRegex.Match(input ?? "");
        if (!match.Success)
        {
            PostToChrome(new { type = "notify", message = "Geçerli bir uzantı kimliği veya mağaza adresi girin." });
            return;
        }
        var id = match.Value;
        var folder = Path.Combine(_dataDir, "crx", id);
        try
        {
            // GetByteArrayAsync throws on a non-success status, so a failed download ends in the
            // catch, which removes the folder and notifies the user.
            var crx = await StoreHttp.GetByteArrayAsync($"{StoreUpdateUrl}?response=redirect&prodversion=131.0&acceptformat=crx3&x=id%3D{id}%26uc");
            // "Cr24", format version 3, header size, header, then the zip.
            if (crx.Length < 12 || Encoding.ASCII.GetString(crx, 0, 4) != "Cr24" || BitConverter.ToInt32(crx, 4) != 3)
                throw new InvalidDataException("not a CRX3 file");
            // The 12 fixed bytes plus the header length read at offset 8 give the zip's start. For
            // example, a 500-byte header puts the zip at byte 512.
            int start = 12 + BitConverter.ToInt32(crx, 8);
            // An earlier copy of the same id is deleted first, so files that the new version no
            // longer ships do not linger.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The trailing separator keeps a sibling folder such as crx/<id>x from passing the
            // prefix check below.
            var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            using (var zip = new ZipArchive(new MemoryStream(crx, start, crx.Length - start)))
            {
                foreach (var entry in zip.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // An entry that resolves outside the folder, for example through ../, aborts
                    // the whole install, and the catch deletes whatever was already written.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("entry outside the folder: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Directory entries have an empty Name and only create their folder. File
                    // entries overwrite any existing file.
                    if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                }
            }
            // The manifest is parsed before the extension is loaded, so a missing or malformed
            // manifest.json fails the install and removes the folder.
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            await _chromeView.CoreWebView2.Profile.AddBrowserExtensionAsync(folder);
            // The name falls back to the id when the manifest has none. The name is also what
            // FindBrowserExtensionAsync matches on later.
            var name = JsonSafe.Str(manifest.RootElement, "name", id);
            // Reinstalling an id replaces its entry instead of adding a second one.
            _crxExtensions.RemoveAll(c => c.Id == id);
            _crxExtensions.Add(new CrxExtension { Id = id, Name = name, Version = JsonSafe.Str(manifest.RootElement, "version") });
            SaveJson(DataFile("crx-extensions.json"), _crxExtensions);
            SyncStateToChrome(false);
            PostToChrome(new { type = "notify", message = "Uzantı yüklendi: " + name });
        }
        catch (Exception ex)
        {
            MythrilLog.Warn("Store", "Install failed: " + id, ex);
            // A failed cleanup is swallowed so that the user still gets the notice.
            try { Directory.Delete(folder, true); } catch { /*ignored*/ }
            PostToChrome(new { type = "notify", message = "Uzantı yüklenemedi." });
        }
    }

    private async Task HandleToggleCrxExtensionAsync(string id, bool enabled)
    {
        var crx = _crxExtensions.FirstOrDefault(c => c.Id == id);
        if (crx == null) return;
        // When no loaded extension has this name, only the stored flag changes.
        if (await FindBrowserExtensionAsync(crx) is { } ext) await ext.EnableAsync(enabled);
        crx.Enabled = enabled;
        SaveJson(DataFile("crx-extensions.json"), _crxExtensions);
        SyncStateToChrome(false);
    }

    private async Task HandleRemoveCrxExtensionAsync(string id)
    {
        var crx = _crxExtensions.FirstOrDefault(c => c.Id == id);
        if (crx == null) return;
        // If no loaded extension matches, the folder and the list entry are still removed.
        if (await FindBrowserExtensionAsync(crx) is { } ext) await ext.RemoveAsync();
        try { Directory.Delete(Path.Combine(_dataDir, "crx", id), true); } catch { /*ignored*/ }
        _crxExtensions.Remove(crx);
        SaveJson(DataFile("crx-extensions.json"), _crxExtensions);
        SyncStateToChrome(false);
    }

    // WebView2 gives an unpacked extension its own id, so the loaded one is found by its manifest name.
    private async Task<CoreWebView2BrowserExtension?> FindBrowserExtensionAsync(CrxExtension crx) =>
        (await _chromeView.CoreWebView2.Profile.GetBrowserExtensionsAsync()).FirstOrDefault(e => e.Name == crx.Name);
}
