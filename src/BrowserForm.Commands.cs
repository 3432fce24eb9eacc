/*
 * Turns JSON commands from the browser's chrome UI into actions on the account service,
 * workspaces, tabs, zoom, find-in-page, the sidebar web apps and cloud sync. Most handlers change
 * the form's shared state, then call SyncStateToChrome and PostToChrome so the UI sees the result.
 * Sync runs both ways: login can pull the cloud payload, and ScheduleAutoSync pushes the local
 * settings, theme and extension list after a delay. Workspace and tab handlers save the session
 * after changing `_workspaces`, `_tabs` or the active ids. The media helpers at the end fill and
 * remap embedded-media state that callers pass by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MythrilBrowser;

internal sealed partial class BrowserForm : Form
{
    /// <summary>
    /// The 2FA code is optional and defaults to "", so a first attempt without a code can come back
    /// with needs2Fa set. If the login succeeds and auto-sync is on, the cloud payload is pulled
    /// silently, so an account with no backup yet gets no error message.
    /// </summary>
    private async Task HandleAccountLoginAsync(JsonElement root)
    {
        var email = JsonSafe.Str(root, "email");
        var password = JsonSafe.Str(root, "password");
        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? "" : "";
        // The UI state is synced before the result is posted, so the chrome has fresh account data
        // when it handles "accountResult".
        var (ok, needs2Fa, recoveryPending, error) = await _account.LoginAsync(email, password, code);
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "login", ok, needs2Fa, recoveryPending, email, error });
        if (ok && _autoSync)
            await HandleAccountSyncPullAsync(silentOnMissing: true);
    }

    private async Task HandleAccountUpdateProfileAsync(JsonElement root)
    {
        var displayName = root.TryGetProperty("displayName", out var d) ? d.GetString() ?? "" : "";
        var (ok, error) = await _account.UpdateProfileAsync(displayName);
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "profile", ok, error });
    }

    private async Task HandleAccountChangePasswordAsync(JsonElement root)
    {
        var current = root.TryGetProperty("currentPassword", out var c) ? c.GetString() ?? "" : "";
        var next = root.TryGetProperty("newPassword", out var n) ? n.GetString() ?? "" : "";
        var (ok, error) = await _account.ChangePasswordAsync(current, next);
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "changePassword", ok, error });
    }

    /// <summary>
    /// Debounces pushes: each call cancels the pending push and starts a new timer, so a burst of
    /// changes leads to a single upload after the last one. It does nothing when auto-sync is off
    /// or nobody is signed in.
    /// </summary>
    private void ScheduleAutoSync(int delayMs = 1800)
    {
        if (!_autoSync || !_account.IsSignedIn) return;
        try { _autoSyncCts?.Cancel(); } catch { }
        _autoSyncCts = new CancellationTokenSource();
        // The local copy ties this task to its own token, so cancelling a later source never
        // affects a push already under way.
        var cts = _autoSyncCts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, cts.Token);
                // An empty object has no "settings" or "theme" property, so the push falls back to
                // the form's current nodes.
                await HandleAccountSyncPushAsync(JsonDocument.Parse("{}").RootElement);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MythrilLog.Warn("CloudSync", $"Auto-sync failed: {ex.Message}", ex);
            }
        });
    }

    private void HandleAccountBegin2Fa()
    {
        // Only starts setup and posts the secret and otpauth URL for the UI to show; the code is
        // checked later by HandleAccountConfirm2Fa.
        var (ok, secret, otpauthUrl, error) = _account.BeginTotpSetup();
        PostToChrome(new { type = "twoFaSetup", ok, secret, otpauthUrl, error });
    }

    private void HandleAccountConfirm2Fa(string code)
    {
        // Confirm and regenerate both post "twoFaConfirmed" with new recovery codes, and the
        // action field tells them apart.
        var (ok, codes, error) = _account.ConfirmTotpSetup(code);
        SyncStateToChrome(false);
        PostToChrome(
            new
            {
                type = "twoFaConfirmed",
                action = "confirm",
                ok,
                recoveryCodes = codes,
                error,
            });
    }

    private async Task HandleAccountRegenerateRecoveryAsync(string credential)
    {
        var (ok, codes, error) = await _account.RegenerateRecoveryCodesAsync(credential);
        SyncStateToChrome(false);
        PostToChrome(
            new
            {
                type = "twoFaConfirmed",
                action = "regenRecovery",
                ok,
                recoveryCodes = codes,
                error,
            });
    }

    private async Task HandleAccountDisable2FaAsync(string credential)
    {
        var (ok, error) = await _account.DisableTotpAsync(credential);
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "disable2fa", ok, error });
    }

    private async Task HandleAccountSyncPushAsync(JsonElement root)
    {
        // Values sent in the request win; otherwise the in-memory node is used, and "{}" when that
        // is null too.
        var settings = root.TryGetProperty("settings", out var s) ? s.GetRawText() : _settingsNode?.ToJsonString() ?? "{}";
        var theme = root.TryGetProperty("theme", out var t) ? t.GetRawText() : _activeThemeNode?.ToJsonString() ?? "{}";
        // Only id, name or label, version, kind and enabled are uploaded for each extension, not
        // the extension files.
        var extensions = JsonSerializer.Serialize(new
        {
            crx = _crxExtensions.Select(c => new { id = c.Id, name = c.Name, version = c.Version, enabled = c.Enabled }),
            custom = _extensions.Select(e => new { id = e.Id, label = e.Name, kind = e.Kind, enabled = e.Enabled }),
        });
        var (ok, error) = await _account.PushAccountPayloadAsync(settings, extensions, theme);
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "syncPush", ok, error });
    }

    private async Task HandleAccountSyncPullAsync(bool silentOnMissing = false)
    {
        // The extensions part of the payload is thrown away here; only settings and theme are
        // restored.
        var (ok, settingsJson, _, themeJson, error) = await _account.PullAccountPayloadAsync();
        if (ok)
        {
            if (!string.IsNullOrWhiteSpace(settingsJson))
            {
                try
                {
                    // Parsing comes before applying and writing, so bad JSON throws before the
                    // settings file is overwritten. A theme failure is caught on its own and
                    // doesn't undo the settings.
                    _settingsNode = JsonNode.Parse(settingsJson);
                    ApplySettingsCache();
                    ApplyLiveWebViewSettings();
                    AtomicStorage.WriteText(_settingsPath, settingsJson);
                }
                catch (Exception ex)
                {
                    MythrilLog.Warn("CloudSync", "Invalid settings JSON in cloud backup", ex);
                }
            }

            if (!string.IsNullOrWhiteSpace(themeJson))
            {
                try
                {
                    _activeThemeNode = JsonNode.Parse(themeJson);
                    UpdateSleepMinutesFromTheme();
                    AtomicStorage.WriteText(_activeThemePath, themeJson);
                }
                catch (Exception ex)
                {
                    MythrilLog.Warn("CloudSync", "Invalid theme JSON in cloud backup", ex);
                }
            }

            // Passes true here, unlike the other handlers, since the settings and theme may have
            // been replaced.
            SyncStateToChrome(true);
        }

        // With silentOnMissing, a failed pull posts nothing and schedules a push in 400 ms
        // instead, so the local data becomes the first cloud backup.
        if (ok || !silentOnMissing)
            PostToChrome(new { type = "accountResult", action = "syncPull", ok, error });
        else if (silentOnMissing)
            ScheduleAutoSync(400);
    }
    private void HandleCreateWorkspace(string name)
    {
        var clean = name.Trim();
        if (string.IsNullOrEmpty(clean)) return;
        // The id comes from the current UTC time in milliseconds, for example "ws-1700000000000".
        var ws = new WorkspaceItem { Id = $"ws-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", Name = clean };
        _workspaces.Add(ws);
        _activeWorkspaceId = ws.Id;
        // A new workspace becomes active at once and gets one blank tab.
        CreateTab("", true, ws.Id);
        SaveSession();
        SyncStateToChrome(false);
    }

    private async Task HandleSwitchWorkspaceAsync(string wsId)
    {
        if (!_workspaces.Any(w => w.Id == wsId)) return;
        // The previous id is read before the equality check and used below to pick which tabs to
        // put to sleep.
        var prevWs = _activeWorkspaceId;
        if (_activeWorkspaceId == wsId) return;
        _activeWorkspaceId = wsId;
        // Split view is cleared, since the split tab may belong to the workspace being left.
        _splitTabId = "";
        // Suspend tabs in previous workspace (keep audio playing)
        foreach (var t in _tabs.Where(t => t.WorkspaceId == prevWs && !t.Pinned && !t.PlayingAudio && !string.IsNullOrEmpty(t.Url)))
            await SleepTabAsync(t);
        // The first tab in the target workspace, or a new blank one when it has none.
        var targetTab = _tabs.FirstOrDefault(t => t.WorkspaceId == _activeWorkspaceId) ?? CreateTab("", true, _activeWorkspaceId);
        await ActivateTabAsync(targetTab.Id);
        SaveSession();
    }

    private void HandleDeleteWorkspace(string wsId)
    {
        // The "default" workspace and the last remaining workspace can't be deleted. Tabs are
        // moved to "default" rather than closed.
        if (wsId == "default" || _workspaces.Count <= 1) return;
        foreach (var t in _tabs.Where(t => t.WorkspaceId == wsId))
            t.WorkspaceId = "default";
        _workspaces.RemoveAll(w => w.Id == wsId);
        if (_activeWorkspaceId == wsId)
            _activeWorkspaceId = "default";
        // If the workspace now active has no tabs, a blank tab is created in "default" so there is
        // always an active tab.
        var active = _tabs.FirstOrDefault(t => t.WorkspaceId == _activeWorkspaceId) ?? CreateTab("", true, "default");
        _activeTabId = active.Id;
        SaveSession();
        UpdateTabVisibility();
        SyncStateToChrome(false);
    }

    private void HandleSetTabGroup(string tabId, string color)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;
        tab.GroupColor = color;
        SaveSession();
        SyncStateToChrome(false);
    }

    private async Task HandleReopenClosedTabAsync()
    {
        if (_closedTabs.Count == 0)
        {
            PostToChrome(new { type = "notify", message = "Geri açılacak kapatılmış sekme yok." });
            return;
        }
        // `_closedTabs` is a stack, so the tab closed most recently comes back first, in the
        // current workspace.
        var rec = _closedTabs.Pop();
        var tab = CreateTab(rec.Url, true, _activeWorkspaceId);
        // The title is set before loading, so the tab strip shows the old title while the page
        // loads.
        tab.Title = rec.Title;
        await EnsureTabWebViewAsync(tab);
        tab.View!.CoreWebView2!.Navigate(rec.Url);
        UpdateTabVisibility();
        SyncStateToChrome(false);
    }

    private async Task HandleFindInPageAsync(string query, bool backward, bool clear)
    {
        var core = GetActiveTab()?.View?.CoreWebView2;
        if (core is null) return;
        if (clear || string.IsNullOrEmpty(query))
        {
            await core.ExecuteScriptAsync("window.getSelection()?.removeAllRanges();");
            PostToChrome(new { type = "findResult", count = 0 });
            return;
        }

        // JSON serialization turns the query into a JS string literal, quotes and escapes
        // included.
        var js = JsonSerializer.Serialize(query);
        var dir = backward ? "true" : "false";
        // window.find moves the selection (case-insensitive, wrapping, backwards when asked). The
        // count is worked out separately over body.innerText and the loop stops once it passes
        // 999, so the most it returns is 1000.
        var script = $$"""
(function(){
  const q = {{js}};
  window.find(q, false, {{dir}}, true, false, false, false);
  const text = document.body ? document.body.innerText : '';
  const lower = text.toLowerCase();
  const needle = q.toLowerCase();
  let count = 0, pos = 0;
  while (needle && (pos = lower.indexOf(needle, pos)) !== -1) { count++; pos += needle.length; if (count > 999) break; }
  return count;
})();
""";
        var raw = await core.ExecuteScriptAsync(script);
        // ExecuteScriptAsync returns the result as JSON text. If parsing fails, count stays 0.
        int.TryParse(raw.Trim('"'), out var count);
        PostToChrome(new { type = "findResult", count });
    }

    private void ApplySavedZoomForTab(BrowserTab tab)
    {
        if (tab.View is null || string.IsNullOrEmpty(tab.Url)) return;
        // `_defaultZoom` is a percentage: 100 gives 1.0, and 250 is clamped to 2.0.
        var baseZoom = Math.Clamp(_defaultZoom / 100.0, 0.5, 2.0);
        // A zoom saved for the host wins over the default; any other URL gets the default.
        if (Uri.TryCreate(tab.Url, UriKind.Absolute, out var u) && _hostZooms.TryGetValue(u.Host, out var hostZoom))
        {
            tab.ZoomFactor = hostZoom;
            tab.View.ZoomFactor = hostZoom;
            return;
        }
        tab.ZoomFactor = baseZoom;
        tab.View.ZoomFactor = baseZoom;
    }

    private void HandleZoomTab(string action)
    {
        var tab = GetActiveTab();
        if (tab?.View is null) return;
        var baseZoom = Math.Clamp(_defaultZoom / 100.0, 0.5, 2.0);
        // Steps of 0.1, rounded to two places so repeated steps don't drift: 1.0 "in" gives 1.1,
        // and at 2.95 "in" gives 3.0, the upper limit. Any action other than "in" or "out" resets
        // to the default.
        var next = action switch
        {
            "in" => Math.Min(3.0, Math.Round(tab.ZoomFactor + 0.1, 2)),
            "out" => Math.Max(0.5, Math.Round(tab.ZoomFactor - 0.1, 2)),
            _ => baseZoom,
        };
        tab.ZoomFactor = next;
        tab.View.ZoomFactor = next;
        if (Uri.TryCreate(tab.Url, UriKind.Absolute, out var uri))
        {
            // A zoom back at the default (within 0.01) removes the host entry, so only hosts with
            // their own zoom are saved.
            if (Math.Abs(next - baseZoom) < 0.01)
                _hostZooms.Remove(uri.Host);
            else
                _hostZooms[uri.Host] = next;
            SaveZooms();
        }
        SyncStateToChrome(false);
    }

    private async Task HandleViewSourceAsync()
    {
        var tab = GetActiveTab();
        // Only URLs starting with "http" qualify; the source opens in a new tab with the
        // "view-source:" prefix.
        if (tab is null || string.IsNullOrEmpty(tab.Url) || !tab.Url.StartsWith("http")) return;
        var src = "view-source:" + tab.Url;
        var viewTab = CreateTab(src, true);
        await EnsureTabWebViewAsync(viewTab);
        viewTab.View!.CoreWebView2!.Navigate(src);
        UpdateTabVisibility();
        SyncStateToChrome(false);
    }

    private async Task HandleHardReloadAsync()
    {
        var core = GetActiveTab()?.View?.CoreWebView2;
        if (core is null) return;
        // Asks DevTools to reload without the cache. If that call throws, it falls back to a
        // normal reload.
        try { await core.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}"); }
        catch { core.Reload(); }
    }

    private async Task HandleSavePdfAsync()
    {
        var core = GetActiveTab()?.View?.CoreWebView2;
        if (core is null)
        {
            PostToChrome(new { type = "notify", message = "PDF kaydetmek için bir web sayfası açın." });
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Title = "Sayfayı PDF olarak kaydet",
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = "sayfa.pdf",
        };
        // The dialog is modal over this form; cancelling stops before any PDF is made.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var ok = await core.PrintToPdfAsync(dlg.FileName);
        PostToChrome(new { type = "notify", message = ok ? $"PDF kaydedildi: {Path.GetFileName(dlg.FileName)}" : "PDF oluşturulamadı." });
    }

    private async Task HandleTranslatePageAsync(string targetLang)
    {
        var tab = GetActiveTab();
        if (tab is null || string.IsNullOrEmpty(tab.Url) || !tab.Url.StartsWith("http"))
        {
            PostToChrome(new { type = "notify", message = "Çevirmek için önce bir web sayfası açın." });
            return;
        }
        // Any language other than "en" becomes "tr".
        var tl = targetLang == "en" ? "en" : "tr";
        // The page URL is escaped so its own query string stays inside the "u" parameter.
        var translateUrl = "https://translate.google.com/translate?sl=auto&tl=" + tl + "&u=" + Uri.EscapeDataString(tab.Url);
        await NavigateActiveTabAsync(translateUrl);
    }

    private async Task HandleAutofillPasswordAsync(string id)
    {
        var item = _passwords.GetAll().FirstOrDefault(p => p.Id == id);
        var core = GetActiveTab()?.View?.CoreWebView2;
        if (item is null || core is null)
        {
            PostToChrome(new { type = "notify", message = "Doldurmak için aktif bir giriş sayfası açık olmalıdır." });
            return;
        }

        // The stored credentials go into the script as JSON string literals.
        var userJs = JsonSerializer.Serialize(item.Username);
        var passJs = JsonSerializer.Serialize(item.Password);
        // Fills the first password input and the first matching user field. A bubbling "input"
        // event is fired on each so the page's own scripts see the new values.
        var script = $$"""
(function(){
  const pw = document.querySelector('input[type="password"]');
  const user = document.querySelector('input[type="email"], input[type="text"], input[name*="user"], input[name*="mail"]');
  if (user) { user.value = {{userJs}}; user.dispatchEvent(new Event('input', {bubbles:true})); }
  if (pw) { pw.value = {{passJs}}; pw.dispatchEvent(new Event('input', {bubbles:true})); }
  return Boolean(pw || user);
})();
""";
        await core.ExecuteScriptAsync(script);
        PostToChrome(new { type = "notify", message = "Giriş alanları dolduruldu." });
    }

    private void HandleSidebarAddApp(string name, string url)
    {
        var normalized = NormalizeUrl(url);
        var label = string.IsNullOrWhiteSpace(name) ? FormatHostTitle(normalized) : name.Trim();
        _sidebarApps.Add(new SidebarWebApp { Id = $"sb-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", Name = label, Url = normalized });
        SaveSidebarApps();
        SyncStateToChrome(false);
    }

    private void HandleSidebarRemoveApp(string id)
    {
        var app = _sidebarApps.FirstOrDefault(a => a.Id == id);
        if (app is null) return;
        // The active id is cleared first, so nothing tries to show the app being removed.
        if (_activeSidebarAppId == id) _activeSidebarAppId = "";
        if (app.View is not null)
        {
            // The view is taken out of the form's controls before it is disposed.
            Controls.Remove(app.View);
            app.View.Dispose();
            app.View = null;
        }
        _sidebarApps.Remove(app);
        SaveSidebarApps();
        UpdateSidebarPanelVisibility();
        SyncStateToChrome(false);
    }

    private async Task HandleSidebarCloseAsync()
    {
        // The active id is cleared even when the app has no view yet, so the panel always closes.
        var app = _sidebarApps.FirstOrDefault(a => a.Id == _activeSidebarAppId);
        _activeSidebarAppId = "";
        if (app?.View?.CoreWebView2 is not null)
        {
            app.View.Visible = false;
            // The view is hidden and the WebView is asked to suspend; a failed suspend is ignored.
            try { await app.View.CoreWebView2.TrySuspendAsync(); } catch { }
        }
        UpdateSidebarPanelVisibility();
        SyncStateToChrome(false);
    }

    private void UpdateSidebarPanelVisibility()
    {
        // The panel only shows when an app is active and the sidebar area is more than 40 px in
        // both width and height.
        var active = !string.IsNullOrEmpty(_activeSidebarAppId) && _sidebarRect.Width > 40 && _sidebarRect.Height > 40;
        var r = ClampRect(_sidebarRect);
        foreach (var app in _sidebarApps)
        {
            if (app.View is null) continue;
            // At most one app view is visible: the active one, placed in the clamped rectangle and
            // brought to the front.
            var show = active && app.Id == _activeSidebarAppId;
            app.View.Visible = show;
            if (show)
            {
                app.View.Bounds = r;
                app.View.BringToFront();
            }
        }
    }

    private static string FormatHostTitle(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "Yeni sekme";
        return u.Host.StartsWith("www.") ? u.Host[4..] : u.Host;
    }

    /// <summary>
    /// Matches localhost, a dotted IPv4 address, or a dotted host name ending in two or more
    /// letters, each with an optional port and path, ignoring case. "example.com:8080/x" matches;
    /// "foo" does not.
    /// </summary>
    private static readonly Regex DomainLikeRegex = new(@"^(localhost(:\d+)?(/.*)?|(\d{1,3}\.){3}\d{1,3}(:\d+)?(/.*)?|[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)*\.[a-z]{2,}(:\d+)?(/.*)?)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private bool IsInActiveWorkspace(BrowserTab t) => t.WorkspaceId == _activeWorkspaceId;
    private bool IsActiveSidebarApp(SidebarWebApp a) => a.Id == _activeSidebarAppId;

    /// <summary>
    /// Adds one local media file to `pack.embedded` as base64 data with its MIME type, keyed by
    /// file name. The ref structs let the caller keep counts across many calls. Names already
    /// embedded are skipped, so a file used twice is stored once.
    /// </summary>
    private void LoadMediaEmbed(string? url, ref EmbeddedStats result, ref EmbeddedHolder pack)
    {
        var fileName = ExtractLocalMediaFileName(url);
        if (fileName == null || pack.embedded.ContainsKey(fileName)) return;
        var filePath = Path.Combine(_mediaDir, fileName);
        if (!File.Exists(filePath)) return;
        var fi = new FileInfo(filePath);
        // The limit is 64 MiB (67,108,864 bytes). Larger files are not embedded and only set
        // skippedLarge.
        if (fi.Length > 64L * 1024 * 1024)
        {
            result.skippedLarge = true;
            return;
        }
        var data = File.ReadAllBytes(filePath);
        pack.embedded[fileName] = new JsonObject
        {
            ["mime"] = GetMediaMimeType(filePath),
            ["data"] = Convert.ToBase64String(data),
        };
        result.embeddedCount++;
    }

    /// <summary>
    /// Rewrites one string property to its new URL when the property points to a local media file
    /// found in `remap.remapped`. Anything else, including a missing object, is left as it is.
    /// </summary>
    private void RemapMediaReference(JsonObject? obj, string prop, ref MediaRemapState remap)
    {
        if (obj is null) return;
        var stored = obj[prop]?.GetValue<string>();
        var fileName = ExtractLocalMediaFileName(stored);
        if (fileName == null || !remap.remapped.TryGetValue(fileName, out var newUrl)) return;
        obj[prop] = newUrl;
    }
}
