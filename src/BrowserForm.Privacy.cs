using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace MythrilBrowser;

internal sealed partial class BrowserForm : Form
{
    // Lists to download, comma or space separated; a setting so a run can point at this machine.
    private const string AdListsVariable = "MYTHRIL_ADBLOCK_LISTS";
    private const string DefaultAdLists = "https://easylist.to/easylist/easylist.txt";

    private AdBlocker _adBlocker = new(Array.Empty<string>());
    private PrivacySettings _privacy = new();
    private readonly DpiPrivacyProxy _dpi = new();

    private sealed class PrivacySettings
    {
        public HashSet<string> ShieldOff { get; set; } = new();
        public bool ForceDarkAll { get; set; }
        public HashSet<string> ForceDarkHosts { get; set; } = new();
        public bool DpiEnabled { get; set; }
        public string DpiProvider { get; set; } = "cloudflare";
        public string CustomDohUrl { get; set; } = "";
        public bool SplitTls { get; set; } = true;
        public int ChunkBytes { get; set; } = 2;
    }

    private void LoadPrivacyState()
    {
        _privacy = ReadJson(DataFile("privacy.json"), _privacy);
        var rules = DataFile("adblock-rules.txt");
        if (File.Exists(rules)) _adBlocker = new AdBlocker(File.ReadAllLines(rules));
        _dpi.Configure(_privacy.DpiProvider, _privacy.CustomDohUrl, _privacy.SplitTls, _privacy.ChunkBytes);
    }

    private void SavePrivacy() => SaveJson(DataFile("privacy.json"), _privacy);

    // ---------------- Ad filters and site shield -----------------

    private void RegisterAdFilter(BrowserTab tab, CoreWebView2 core)
    {
        // "*" with All sends every request of the view, subresources included, through the handler
        // below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // The page's host comes from the Referer, else from the tab; a shielded-off page is not filtered.
            var pageHost = e.Request.Headers.Contains("Referer") ? TryExtractHost(e.Request.Headers.GetHeader("Referer")) : TryExtractHost(tab.Url);
            // A response already set elsewhere is left alone. Without _env no response can be
            // built, so the request passes. A missing host is looked up as "".
            if (e.Response == null && _env != null && !_privacy.ShieldOff.Contains(pageHost ?? "") && _adBlocker.IsBlocked(e.Request.Uri))
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
        };
    }

    private void HandleToggleSiteShield(string host)
    {
        host = host.Trim().ToLowerInvariant();
        if (host.Length == 0) return;
        // Remove returns true when the host was listed. One call therefore toggles: a listed host
        // gets its shield back, an unlisted one is added with the shield off.
        bool off = !_privacy.ShieldOff.Remove(host);
        if (off) _privacy.ShieldOff.Add(host);
        SavePrivacy();
        SyncStateToChrome(false);
        PostToChrome(new { type = "notify", message = off ? $"{host} için koruma kapatıldı." : $"{host} için koruma açıldı." });
    }

    private async Task HandleRefreshAdFiltersAsync()
    {
        var urls = (Environment.GetEnvironmentVariable(AdListsVariable) ?? DefaultAdLists).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        int loaded = 0;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
        {
            foreach (var url in urls)
            {
                try
                {
                    // Lines from CRLF lists keep their trailing '\r'.
                    lines.AddRange((await http.GetStringAsync(url)).Split('\n'));
                    loaded++;
                }
                catch (Exception ex) { MythrilLog.Warn("AdBlock", $"Filter list failed: {url}", ex); }
            }
        }
        // When every list fails, the old blocker and rules file stay. One success replaces both,
        // so the rules of any list that failed are dropped.
        if (loaded == 0)
        {
            PostToChrome(new { type = "notify", message = "Reklam filtreleri indirilemedi." });
            return;
        }
        _adBlocker = new AdBlocker(lines);
        // LoadPrivacyState rebuilds the blocker from this file on the next start.
        AtomicStorage.WriteText(DataFile("adblock-rules.txt"), string.Join("\n", _adBlocker.Rules));
        PostToChrome(new { type = "adFiltersUpdated", rules = _adBlocker.Rules.Count, updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        SyncStateToChrome(false);
    }

    // ---------------- Force dark -----------------

    /// <summary>root: { scope: "site" | "all", host, enabled }.</summary>
    private async Task HandleToggleForceDarkAsync(JsonElement root)
    {
        bool enabled = JsonSafe.Bool(root, "enabled");
        var host = JsonSafe.Str(root, "host").Trim().ToLowerInvariant();
        // Scope "all" sets only the global flag, leaves the host list untouched and needs no host.
        if (JsonSafe.Str(root, "scope", "site") == "all") _privacy.ForceDarkAll = enabled;
        else if (host.Length == 0) return;
        else if (enabled) _privacy.ForceDarkHosts.Add(host);
        else _privacy.ForceDarkHosts.Remove(host);
        SavePrivacy();
        // toggled is true so tabs that are no longer dark have their style removed. The list is
        // copied because the awaits let _tabs change.
        foreach (var tab in _tabs.ToList()) await ApplyForceDarkAsync(tab, true);
        SyncStateToChrome(false);
    }

    /// <summary>Runs the dark style in a tab whose host is forced dark; with toggled, also removes it from the others.</summary>
    private async Task ApplyForceDarkAsync(BrowserTab tab, bool toggled = false)
    {
        var host = TryExtractHost(tab.Url);
        bool dark = host != null && (_privacy.ForceDarkAll || _privacy.ForceDarkHosts.Contains(host));
        // A tab that is neither dark nor toggled is skipped, as it never received the style.
        if (tab.View?.CoreWebView2 is not { } core || !(dark || toggled)) return;
        // Any earlier style is removed first, so running twice never stacks two inverting filters.
        const string remove = "var old=document.getElementById('mythril-force-dark');if(old)old.remove();";
        try
        {
            await core.ExecuteScriptAsync("(function(){" + remove + (dark
                ? "var s=document.createElement('style');s.id='mythril-force-dark';s.textContent='html{filter:invert(1) hue-rotate(180deg);background:#fff}" +
                  "img,video,picture,canvas,iframe,[style*=\"background-image\"]{filter:invert(1) hue-rotate(180deg)}';(document.head||document.documentElement).appendChild(s);"
                : "") + "})();");
        }
        catch
        {
            //ignored
        }
    }

    // ---------------- DPI privacy proxy -----------------

    private void HandleSetDpiConfig(JsonElement root)
    {
        // This snapshot lets the notice appear only when a value actually changed.
        var before = JsonSerializer.Serialize(_privacy);
        _privacy.DpiEnabled = JsonSafe.Bool(root, "enabled");
        _privacy.DpiProvider = JsonSafe.Str(root, "provider", "cloudflare");
        _privacy.CustomDohUrl = JsonSafe.Str(root, "customDohUrl");
        _privacy.SplitTls = JsonSafe.Bool(root, "splitTls");
        _privacy.ChunkBytes = JsonSafe.Int(root, "chunkBytes");
        // The browser is routed through the proxy only when its environment is created
        // (WithDpiProxy), hence the restart notice below.
        _dpi.Configure(_privacy.DpiProvider, _privacy.CustomDohUrl, _privacy.SplitTls, _privacy.ChunkBytes);
        SavePrivacy();
        SyncStateToChrome(false);
        if (JsonSerializer.Serialize(_privacy) != before)
            PostToChrome(new { type = "notify", message = "DPI ayarları kaydedildi. Yeniden başlatınca uygulanır." });
    }

    /// <summary>With the proxy enabled it is started now and the environment's browser goes through it.</summary>
    private CoreWebView2EnvironmentOptions WithDpiProxy(CoreWebView2EnvironmentOptions options)
    {
        // Start's result is used as the local port.
        if (_privacy.DpiEnabled) options.AdditionalBrowserArguments = $"--proxy-server=http://127.0.0.1:{_dpi.Start()}";
        return options;
    }

    private async Task HandleTestDpiDohAsync()
    {
        var (ok, ip, ms, endpoint) = await _dpi.TestDohAsync();
        PostToChrome(new { type = "dpiDohResult", ok, ip, ms, endpoint });
    }
}
