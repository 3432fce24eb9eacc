using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MythrilBrowser;

internal sealed partial class BrowserForm
{
    // Answers the page's audio and video elements as an array (WebView2 returns the value as JSON).
    private const string MediaProbeScript = "Array.from(document.querySelectorAll('audio,video')).map((m,i)=>({index:i,kind:m.tagName.toLowerCase(),src:m.currentSrc||m.src,paused:m.paused,muted:m.muted,volume:m.volume,currentTime:m.currentTime,duration:isFinite(m.duration)?m.duration:0,title:document.title}))";

    private readonly Dictionary<string, System.Windows.Forms.Timer> _autoReloadTimers = new();
    private System.Windows.Forms.Timer? _ramTimer;
    private int _ramLimitMb;
    private Process? _restartedProcess;

    private static string ProfilesFile => Path.Combine(ProfilesRoot, "profiles.json");

    // ---------------- Split view and tab order -----------------

    private async Task HandleToggleSplitViewAsync(string? tabId)
    {
        // An open split closes here whatever tabId is given.
        if (!string.IsNullOrEmpty(_splitTabId))
        {
            _splitTabId = "";
        }
        else
        {
            var active = GetActiveTab();
            var workspaceTabs = _tabs.Where(t => t.WorkspaceId == _activeWorkspaceId).ToList();
            // Without a tab id, the tab after the active one in its workspace (wrapping round) joins it.
            var partner = tabId != null
                ? _tabs.FirstOrDefault(t => t.Id == tabId)
                : workspaceTabs.Count > 1 ? workspaceTabs[(workspaceTabs.IndexOf(active!) + 1) % workspaceTabs.Count] : null;
            if (partner == null || partner == active) return;
            _splitTabId = partner.Id;
            // Stamping the partner keeps the RAM limiter from putting it straight back to sleep.
            partner.LastActiveUtc = DateTime.UtcNow;
            await WakeTabAsync(partner);
        }
        UpdateTabVisibility();
        SyncStateToChrome(false);
    }

    private void HandleReorderTabs(string sourceId, string targetId)
    {
        var source = _tabs.FirstOrDefault(t => t.Id == sourceId);
        // The index is taken before the removal, so the source ends at the target's old position
        // in either direction. With [A,B,C], moving A onto C gives [B,C,A], and moving C onto A
        // gives [C,A,B].
        int target = _tabs.FindIndex(t => t.Id == targetId);
        if (source == null || target < 0 || sourceId == targetId) return;
        _tabs.Remove(source);
        _tabs.Insert(target, source);
        SaveSession();
        SyncStateToChrome(false);
    }

    // ---------------- Sleep and auto reload -----------------

    private async Task HandleSleepTabByIdAsync(string id)
    {
        // The tabs on screen (active and split partner) stay awake.
        var tab = _tabs.FirstOrDefault(t => t.Id == id);
        if (tab == null || tab.Id == _activeTabId || tab.Id == _splitTabId) return;
        await SleepTabAsync(tab);
        SyncStateToChrome(false);
    }

    private void HandleSetTabAutoReload(string id, int seconds)
    {
        // An existing timer is always stopped first, so a repeat call replaces it and seconds <= 0
        // only stops it.
        StopAutoReload(id);
        var tab = _tabs.FirstOrDefault(t => t.Id == id);
        if (tab == null) return;
        if (seconds > 0)
        {
            // The cap of one day keeps seconds * 1000 within int. Without it, 2,147,484 seconds
            // would overflow the interval.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Min(seconds, 86400) * 1000 };
            timer.Tick += (_, _) =>
            {
                // A timer outliving its closed form disposes itself, and sleeping tabs are not
                // reloaded.
                if (IsDisposed) timer.Dispose();
                else if (!tab.Sleeping) tab.View?.CoreWebView2?.Reload();
            };
            _autoReloadTimers[id] = timer;
            timer.Start();
        }
        PostToChrome(new { type = "notify", message = seconds > 0 ? $"Sekme her {seconds} saniyede yenilenecek." : "Otomatik yenileme kapatıldı." });
    }

    private void StopAutoReload(string id)
    {
        if (!_autoReloadTimers.TryGetValue(id, out var timer)) return;
        timer.Dispose();
        _autoReloadTimers.Remove(id);
    }

    // ---------------- Restart and profiles -----------------

    private void HandleRestartApp()
    {
        // Under Mono the running binary is mono itself, so the program's exe goes to it as an argument.
        // CodeBase is where the exe was loaded from, even when the assembly runs from a shadow copy.
        string exe = new Uri(typeof(BrowserForm).Assembly.CodeBase).LocalPath;
        string profileArg = "--profile=" + _profileId;
        // The Mono.Runtime type exists only under Mono.
        _restartedProcess = Process.Start(Type.GetType("Mono.Runtime") != null
            ? new ProcessStartInfo("mono", $"\"{exe}\" {profileArg}") { UseShellExecute = false }
            : new ProcessStartInfo(exe, profileArg) { UseShellExecute = false });
        Close();
    }

    private static List<ProfileItem> LoadProfiles()
    {
        var list = ReadJson(ProfilesFile, new List<ProfileItem>());
        // "default" is always present and first, even when the file is missing or empty.
        if (!list.Any(p => p.Id == "default")) list.Insert(0, new ProfileItem { Id = "default", Name = "Varsayılan" });
        return list;
    }

    private void HandleCreateProfile(string name)
    {
        var clean = name.Trim();
        if (string.IsNullOrEmpty(clean)) return;
        var profiles = LoadProfiles();
        var profile = new ProfileItem { Id = $"profile-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", Name = clean };
        Directory.CreateDirectory(Path.Combine(ProfilesRoot, profile.Id));
        profiles.Add(profile);
        SaveJson(ProfilesFile, profiles);
        SyncStateToChrome(false);
        PostToChrome(new { type = "notify", message = "Profil oluşturuldu: " + clean });
    }

    private void HandleOpenProfileWindow(string id)
    {
        if (LoadProfiles().Any(p => p.Id == id)) new BrowserForm(null, false, id).Show();
    }

    private void HandleDeleteProfile(string id)
    {
        // Only listed profiles are removed (the id names a folder), never "default" or one open in a window.
        var profiles = LoadProfiles();
        // Private-mode windows do not count as holding the profile open.
        if (id == "default" || profiles.All(p => p.Id != id)
            || Application.OpenForms.OfType<BrowserForm>().Any(f => !f._privateMode && f._profileId == id))
        {
            PostToChrome(new { type = "notify", message = "Bu profil silinemez." });
            return;
        }
        profiles.RemoveAll(p => p.Id == id);
        SaveJson(ProfilesFile, profiles);
        // The list entry is already gone, so a failed folder delete leaves only files behind.
        try { Directory.Delete(Path.Combine(ProfilesRoot, id), true); }
        catch
        {
            //ignored
        }
        SyncStateToChrome(false);
    }

    // ---------------- RAM limiter -----------------

    private async Task HandleSetRamLimiterAsync(JsonElement root)
    {
        SaveSetting("ramLimiter", WithoutType(root));
        ApplyRamLimiter();
        // A running limiter is checked at once instead of after 30 s, and the check ends with its
        // own sync.
        if (_ramTimer?.Enabled == true) await CheckRamLimiterAsync();
        else SyncStateToChrome(false);
    }

    /// <summary>Starts or stops the limiter from the settings ({ enabled, limitMb }).</summary>
    private void ApplyRamLimiter()
    {
        var config = (_settingsNode as JsonObject)?["ramLimiter"] as JsonObject;
        // Only a JSON true turns the limiter on.
        bool on = config?["enabled"] is JsonValue e && e.TryGetValue(out bool b) && b;
        // The limit is truncated, so 1536.7 becomes 1536. A limit of 0 or a missing one turns off
        // the memory check, leaving only idle sleeping.
        _ramLimitMb = config?["limitMb"] is JsonValue l && l.TryGetValue(out double mb) ? (int)mb : 0;
        // The timer is created once and reused, and later calls only toggle Enabled.
        if (_ramTimer == null && on)
        {
            _ramTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _ramTimer.Tick += async (_, _) => await CheckRamLimiterAsync();
        }
        if (_ramTimer != null) _ramTimer.Enabled = on;
    }

    /// <summary>
    /// Background tabs (not on screen, pinned or playing audio) idle longer than the sleep minutes go to
    /// sleep; while the process is over the limit, the least recently used ones sleep too.
    /// </summary>
    private async Task CheckRamLimiterAsync()
    {
        if (IsDisposed)
        {
            _ramTimer?.Dispose();
            return;
        }
        var now = DateTime.UtcNow;
        // The tabs on screen are in use, so idle time counts from when they were left.
        foreach (var tab in _tabs.Where(t => t.Id == _activeTabId || t.Id == _splitTabId)) tab.LastActiveUtc = now;
        var candidates = _tabs.Where(t => t.Id != _activeTabId && t.Id != _splitTabId && !t.Pinned && !t.PlayingAudio && !t.Sleeping && t.View != null)
            .OrderBy(t => t.LastActiveUtc).ToList();
        foreach (var tab in candidates)
        {
            using var process = Process.GetCurrentProcess();
            // The working set is re-read for each candidate, so once the process is under the
            // limit only idle tabs sleep. 2,147,483,648 bytes / (1024*1024) = 2048 MB.
            bool overLimit = _ramLimitMb > 0 && process.WorkingSet64 / (1024 * 1024) > _ramLimitMb;
            if (overLimit || now - tab.LastActiveUtc > TimeSpan.FromMinutes(_sleepMinutes)) await SleepTabAsync(tab);
        }
        SendMemoryStats();
        SyncStateToChrome(false);
    }

    // ---------------- Media -----------------

    private async Task HandleMediaProbeAsync()
    {
        var items = new JsonArray();
        foreach (var tab in _tabs.Where(t => !t.Sleeping && t.View?.CoreWebView2 != null).ToList())
        {
            JsonArray? found;
            try { found = JsonNode.Parse(await tab.View!.CoreWebView2.ExecuteScriptAsync(MediaProbeScript)) as JsonArray; }
            catch { found = null; }
            if (found == null) continue;
            var media = found.OfType<JsonObject>().ToList();
            // A JsonNode can have only one parent, so the items are detached from found before
            // being added to items.
            found.Clear();
            foreach (var item in media)
            {
                item["tabId"] = tab.Id;
                items.Add(item);
            }
        }
        PostToChrome(new { type = "mediaList", items });
    }

    private async Task HandleMediaControlAsync(string tabId, string action, double value)
    {
        var core = _tabs.FirstOrDefault(t => t.Id == tabId && !t.Sleeping)?.View?.CoreWebView2;
        // Invariant culture keeps "0.5" as written. A comma decimal would break the script.
        string v = value.ToString(CultureInfo.InvariantCulture);
        string? command = action switch
        {
            "togglePlay" => "e.paused?e.play():e.pause()",
            "mute" => "e.muted=!e.muted",
            "volume" => $"e.volume=Math.min(1,Math.max(0,{v}))",
            "seek" => $"e.currentTime={v}",
            _ => null
        };
        if (core == null || command == null) return;
        // The element playing now, else the first one on the page.
        await core.ExecuteScriptAsync($"(function(){{const m=Array.from(document.querySelectorAll('audio,video'));const e=m.find(x=>!x.paused)||m[0];if(!e)return false;{command};return true;}})()");
    }

    // ---------------- RGX -----------------

    private Task HandleSetRgxConfigAsync(JsonElement root)
    {
        // A "config" property is saved as is, else the whole message without its type.
        SaveSetting("rgx", root.TryGetProperty("config", out var config) ? JsonNode.Parse(config.GetRawText()) : WithoutType(root));
        SyncStateToChrome(true);
        return Task.CompletedTask;
    }

    private static JsonObject WithoutType(JsonElement root)
    {
        var node = JsonNode.Parse(root.GetRawText())!.AsObject();
        node.Remove("type");
        return node;
    }

    private void SaveSetting(string key, JsonNode? value)
    {
        // Settings that are missing or not an object start as a new object, and each call rewrites
        // the whole file.
        if (_settingsNode is not JsonObject settings) _settingsNode = settings = new JsonObject();
        settings[key] = value;
        AtomicStorage.WriteText(_settingsPath, settings.ToJsonString());
    }
}

internal sealed class ProfileItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
