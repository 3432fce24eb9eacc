/*
 * Turns each JSON web message received from a WebView2 into an action on this form, choosing the
 * action by the message's "type" string. One async handler parses the message and reads the fields
 * each action needs. It then calls the form's handlers for tabs, the sidebar, themes, settings,
 * accounts, extensions and passwords, awaiting the asynchronous ones in turn. Most actions then
 * push fresh state back through SyncStateToChrome or reply with PostToChrome. Fields such as
 * _activeTabId, _splitTabId, _viewportRect, _sidebarRect, _searchEngine and _httpsOnly are changed
 * here and shared with those handlers.
 */
using System.Diagnostics;
using System.Text;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MythrilBrowser;

internal sealed partial class BrowserForm
{
    /// <summary>
    /// Runs as an async void event handler, so no caller can observe its task. The surrounding
    /// try/catch keeps a malformed message or a failing awaited handler from escaping onto the UI
    /// thread. Because the UI thread keeps pumping during each await, another message can be
    /// dispatched here before an earlier one has finished.
    /// </summary>
    private async void HandleWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var raw = e.WebMessageAsJson;
            // The using declaration keeps the document alive until the method returns, across
            // every await below. That keeps root and any element taken from it readable in the
            // later steps of each case.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A message whose type is missing or matches no case falls through the switch without
            // any effect or reply.
            var type = JsonSafe.Str(root, "type");

            switch (type)
            {
                case "ready":
                    // After the UI reports it is ready, three steps run in this order: a full
                    // state push with forceReload, then the theme CSS injection, then the memory
                    // figures.
                    SyncStateToChrome(forceReload: true);
                    InjectChromeThemeCssExtensions();
                    SendMemoryStats();
                    break;
                case "dragWindow":
                    NativeWin32.DragWindow(this.Handle);
                    break;
                case "minimizeWindow":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "toggleMaximize":
                    // From Maximized this goes to Normal; from Normal or Minimized it goes to
                    // Maximized.
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "closeWindow":
                    Close();
                    break;
                case "viewportBounds":
                    // Stores the content area rectangle the UI reports, in the coordinates it
                    // sends. Both rectangles must be set before the two visibility updates below
                    // read them.
                    _viewportRect = new Rectangle(
                        JsonSafe.Int(root, "x"),
                        JsonSafe.Int(root, "y"),
                        JsonSafe.Int(root, "width"),
                        JsonSafe.Int(root, "height"));
                    // A missing sidebar property, or one that is not a JSON object (for example
                    // null), collapses the sidebar area to Rectangle.Empty.
                    if (root.TryGetProperty("sidebar", out var sbProp) && sbProp.ValueKind == JsonValueKind.Object)
                    {
                        _sidebarRect = new Rectangle(
                            JsonSafe.Int(sbProp, "x"),
                            JsonSafe.Int(sbProp, "y"),
                            JsonSafe.Int(sbProp, "width"),
                            JsonSafe.Int(sbProp, "height"));
                    }
                    else
                    {
                        _sidebarRect = Rectangle.Empty;
                    }
                    UpdateTabVisibility();
                    UpdateSidebarPanelVisibility();
                    break;
                case "sidebarAddApp":
                    HandleSidebarAddApp(JsonSafe.Str(root, "name"), JsonSafe.Str(root, "url"));
                    break;
                case "sidebarRemoveApp":
                    HandleSidebarRemoveApp(JsonSafe.Str(root, "id"));
                    break;
                case "sidebarOpenApp":
                    await HandleSidebarOpenAppAsync(JsonSafe.Str(root, "id"));
                    break;
                case "sidebarReload":
                    {
                        // Looks up the active sidebar app by id. If none matches, or its view has
                        // no CoreWebView2 yet, the null-conditional chain makes the reload a
                        // no-op.
                        var app = _sidebarApps.FirstOrDefault(a => a.Id == _activeSidebarAppId);
                        app?.View?.CoreWebView2?.Reload();
                        break;
                    }
                case "sidebarClose":
                    await HandleSidebarCloseAsync();
                    break;
                case "newTab":
                    // In custom homepage mode with a non-blank URL, a blank tab is created and
                    // then navigated to the homepage. Otherwise the new blank tab is only
                    // announced through a state sync.
                    if (_homepageMode == "custom" && !string.IsNullOrWhiteSpace(_homepageUrl))
                    {
                        CreateTab(navigateTo: "");
                        await NavigateActiveTabAsync(_homepageUrl);
                    }
                    else
                    {
                        CreateTab(navigateTo: "");
                        SyncStateToChrome();
                    }
                    break;
                case "activateTab":
                    await ActivateTabAsync(JsonSafe.Str(root, "id"));
                    break;
                case "closeTab":
                    CloseTab(JsonSafe.Str(root, "id"));
                    break;
                case "pinTab":
                    TogglePinTab(JsonSafe.Str(root, "id"));
                    break;
                case "duplicateTab":
                    // GetString returns null for a JSON null, which is mapped here to an empty id,
                    // and a missing id also becomes empty. A non-string id makes GetString throw,
                    // which ends in the catch below; the same holds for the next two cases.
                    await HandleDuplicateTabAsync(root.TryGetProperty("id", out var dId) ? (dId.GetString() ?? "") : "");
                    break;
                case "closeOtherTabs":
                    HandleCloseOtherTabs(root.TryGetProperty("id", out var coId) ? (coId.GetString() ?? "") : "");
                    break;
                case "closeTabsRight":
                    HandleCloseTabsRight(root.TryGetProperty("id", out var ctrId) ? (ctrId.GetString() ?? "") : "");
                    break;
                case "toggleMuteTab":
                    ToggleMuteTab(JsonSafe.Str(root, "id"));
                    break;
                case "toggleSplitView":
                    // A missing tabId passes null to the split-view handler, unlike the empty
                    // string used by the tab cases above.
                    await HandleToggleSplitViewAsync(root.TryGetProperty("tabId", out var sv) ? sv.GetString() : null);
                    break;
                case "swapSplitView":
                    // Swaps which tab is active and which is the split partner. For example,
                    // active "a" with split "b" becomes active "b" with split "a". Nothing happens
                    // when no split tab is set.
                    if (!string.IsNullOrEmpty(_splitTabId))
                    {
                        string tempTab = _splitTabId;
                        _splitTabId = _activeTabId;
                        _activeTabId = tempTab;
                        UpdateTabVisibility();
                        SyncStateToChrome();
                    }
                    break;
                case "openPrivateWindow":
                    // Opens an independent second form and shows it; no reference to it is kept
                    // here.
                    new BrowserForm(null, true, "default").Show();
                    break;
                case "toggleBookmark":
                    HandleToggleBookmark(JsonSafe.Str(root, "url"), JsonSafe.Str(root, "title"));
                    break;
                case "removeBookmark":
                    // Removes every bookmark whose Url equals the message's url, so duplicates are
                    // removed together. The url is read again for each bookmark checked.
                    _bookmarks.RemoveAll(b => b.Url == JsonSafe.Str(root, "url"));
                    SaveBookmarks();
                    SyncStateToChrome();
                    break;
                case "downloadAction":
                    HandleDownloadAction(JsonSafe.Str(root, "id"), JsonSafe.Str(root, "action"));
                    break;
                case "togglePip":
                    await HandleTogglePipAsync();
                    break;
                case "toggleReaderMode":
                    await HandleToggleReaderModeAsync();
                    break;
                case "navigate":
                    // The search engine and the HTTPS-only flag are taken only when present with
                    // the right JSON type. They are stored in fields before navigating, so they
                    // also hold for later navigations.
                    if (root.TryGetProperty("searchEngine", out var se) && se.ValueKind == JsonValueKind.String)
                        _searchEngine = se.GetString() ?? _searchEngine;
                    if (root.TryGetProperty("httpsOnly", out var ho) && (ho.ValueKind == JsonValueKind.True || ho.ValueKind == JsonValueKind.False))
                        _httpsOnly = ho.GetBoolean();
                    await NavigateActiveTabAsync(JsonSafe.Str(root, "input"));
                    break;
                case "goBack":
                    HandleGoBack();
                    break;
                case "goForward":
                    GetActiveTab()?.View?.CoreWebView2?.GoForward();
                    break;
                case "reload":
                    GetActiveTab()?.View?.CoreWebView2?.Reload();
                    break;
                case "themeChanged":
                    if (root.TryGetProperty("theme", out var td))
                    {
                        // The theme is copied into an independent JsonNode because td belongs to
                        // doc and becomes invalid once the document is disposed at the end of this
                        // method.
                        _activeThemeNode = JsonNode.Parse(td.GetRawText());
                        UpdateSleepMinutesFromTheme();
                        ApplyWindowOpacityFromTheme();
                        // The raw theme JSON is written to _activeThemePath before the media
                        // cleanup, the site theme updates, the optional Gecko export and the
                        // auto-sync scheduling run.
                        AtomicStorage.WriteText(_activeThemePath, td.GetRawText());
                        CleanupUnusedMedia();
                        await ApplySiteThemesToOpenTabsAsync();
                        // The Gecko export reads td while doc is still alive, and it runs only
                        // when _labGeckoSync is set.
                        if (_labGeckoSync) GeckoExporter.ExportToDirectory(td, Path.Combine(_dataDir, "gecko-profile"));
                        ScheduleAutoSync();
                    }
                    break;
                case "settingsChanged":
                    if (root.TryGetProperty("settings", out var sd))
                    {
                        // As with themes, the settings are copied out of doc. The cached fields
                        // are refreshed and applied to live views before the settings file is
                        // written and the session saved.
                        _settingsNode = JsonNode.Parse(sd.GetRawText());
                        ApplySettingsCache();
                        ApplyLiveWebViewSettings();
                        AtomicStorage.WriteText(_settingsPath, sd.GetRawText());
                        SaveSession();
                        ScheduleAutoSync();
                        // The WebView2 profile's default download folder changes only under three
                        // conditions: the configured folder is non-blank, it exists on disk, and
                        // the chrome view's CoreWebView2 has been created.
                        if (!string.IsNullOrWhiteSpace(_downloadDir)
                            && Directory.Exists(_downloadDir)
                            && _chromeView.CoreWebView2?.Profile is { } profile)
                        {
                            profile.DefaultDownloadFolderPath = _downloadDir;
                        }
                    }
                    break;
                case "exportProfileBundle":
                    HandleExportProfileBundle(root);
                    break;
                case "importProfileBundle":
                    HandleImportProfileBundle();
                    break;
                case "pickFile":
                {
                    // auto4K defaults to true when the property is absent. A present non-boolean
                    // value makes GetBoolean throw.
                    bool auto4K = !root.TryGetProperty("auto4K", out var ae) || ae.GetBoolean();
                    HandlePickFile(JsonSafe.Str(root, "target"), auto4K);
                    break;
                }
                case "pickDownloadDir":
                    HandlePickDownloadDir();
                    break;
                case "openProfileDir":
                    // Opens Explorer on the profile data directory through the shell.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", _dataDir) { UseShellExecute = true });
                    break;
                case "openDefaultApps":
                    // Opens the Windows default apps page through its ms-settings URI, which has
                    // to go through the shell because UseShellExecute is set.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
                    break;
                case "registerMythrilthem":
                    RegisterMythrilthemAssociation();
                    break;
                case "clearBrowsingData":
                    await HandleClearBrowsingDataAsync(JsonSafe.Str(root, "scope", "cookies"));
                    break;
                case "saveThemeDialog":
                    if (root.TryGetProperty("theme", out var th)) HandleSaveThemeDialog(th.GetRawText());
                    break;
                case "openThemeDialog":
                    HandleOpenThemeDialog();
                    break;
                case "addExtensionDialog":
                    await HandleAddExtensionDialogAsync();
                    break;
                case "toggleExtension":
                    await HandleToggleExtensionAsync(JsonSafe.Str(root, "id"), JsonSafe.Bool(root, "enabled"));
                    break;
                case "removeExtension":
                    HandleRemoveExtension(JsonSafe.Str(root, "id"));
                    break;
                case "trimMemory":
                    await TrimAllMemoryAsync();
                    break;
                case "exportGecko":
                    if (root.TryGetProperty("theme", out var eg)) HandleExportGecko(eg);
                    break;
                case "switchEngine":
                    // When no theme is sent, null is passed in place of a JsonElement, so the
                    // handler receives a nullable element.
                    HandleSwitchEngine(JsonSafe.Str(root, "engine", "gecko"), root.TryGetProperty("theme", out var et) ? et : null);
                    break;
                case "launchExternalGecko":
                    if (root.TryGetProperty("theme", out var lg)) HandleLaunchExternalGecko(lg);
                    break;
                case "storeSearch":
                    await HandleStoreSearchAsync(JsonSafe.Str(root, "query"));
                    break;
                case "storeInstall":
                    await HandleStoreInstallAsync(JsonSafe.Str(root, "input"));
                    break;
                case "toggleCrxExtension":
                    await HandleToggleCrxExtensionAsync(JsonSafe.Str(root, "id"), JsonSafe.Bool(root, "enabled"));
                    break;
                case "removeCrxExtension":
                    await HandleRemoveCrxExtensionAsync(JsonSafe.Str(root, "id"));
                    break;
                case "completeOnboarding":
                    HandleCompleteOnboarding(root);
                    break;
                case "accountRegister":
                    await HandleAccountRegisterAsync(root);
                    break;
                case "accountVerifyEmail":
                    await HandleAccountVerifyEmailAsync(root);
                    break;
                case "accountResendVerification":
                    await HandleAccountResendVerificationAsync(root);
                    break;
                case "accountSendPasswordReset":
                    await HandleAccountSendPasswordResetAsync(root);
                    break;
                case "accountResetPassword":
                    await HandleAccountResetPasswordAsync(root);
                    break;
                case "accountLogin":
                    await HandleAccountLoginAsync(root);
                    break;
                case "accountUpdateProfile":
                    await HandleAccountUpdateProfileAsync(root);
                    break;
                case "accountChangePassword":
                    await HandleAccountChangePasswordAsync(root);
                    break;
                case "accountLogout":
                    // Any exception from cancelling the auto-sync token, such as one from an
                    // already disposed source, is ignored so that the logout still goes ahead.
                    try { _autoSyncCts?.Cancel(); } catch { }
                    _account.Logout();
                    SyncStateToChrome();
                    // The success result has ok hard-coded to true and is posted once Logout
                    // returns and state has been re-synced.
                    PostToChrome(new { type = "accountResult", action = "logout", ok = true, message = "Mythril hesabından çıkış yapıldı." });
                    break;
                case "accountBegin2Fa":
                    HandleAccountBegin2Fa();
                    break;
                case "accountConfirm2Fa":
                    HandleAccountConfirm2Fa(JsonSafe.Str(root, "code"));
                    break;
                case "accountRegenerateRecovery":
                    await HandleAccountRegenerateRecoveryAsync(JsonSafe.Str(root, "password"));
                    break;
                case "accountDisable2Fa":
                    await HandleAccountDisable2FaAsync(JsonSafe.Str(root, "password"));
                    break;
                case "accountSyncPush":
                    await HandleAccountSyncPushAsync(root);
                    break;
                case "accountSyncPull":
                    await HandleAccountSyncPullAsync();
                    break;

                case "createWorkspace":
                    HandleCreateWorkspace(JsonSafe.Str(root, "name"));
                    break;
                case "switchWorkspace":
                    await HandleSwitchWorkspaceAsync(JsonSafe.Str(root, "id", "default"));
                    break;
                case "deleteWorkspace":
                    HandleDeleteWorkspace(JsonSafe.Str(root, "id"));
                    break;
                case "setTabGroup":
                    HandleSetTabGroup(JsonSafe.Str(root, "id"), JsonSafe.Str(root, "color"));
                    break;
                case "reopenClosedTab":
                    await HandleReopenClosedTabAsync();
                    break;
                case "findInPage":
                    // backward and clear count as false when absent. A present non-boolean value
                    // throws in GetBoolean.
                    await HandleFindInPageAsync(JsonSafe.Str(root, "query"), root.TryGetProperty("backward", out var fb) && fb.GetBoolean(), root.TryGetProperty("clear", out var fc) && fc.GetBoolean());
                    break;
                case "zoomTab":
                    HandleZoomTab(JsonSafe.Str(root, "action", "reset"));
                    break;
                case "openDevTools":
                {
                    var tab = GetActiveTab();
                    // Does nothing when no tab is active or the active tab's WebView2 core has not
                    // been created yet.
                    if (tab != null && tab.View?.CoreWebView2 is CoreWebView2 cw)
                    {
                        cw.OpenDevToolsWindow();
                    }
                    break;
                }
                case "viewSource":
                    await HandleViewSourceAsync();
                    break;
                case "hardReload":
                    await HandleHardReloadAsync();
                    break;
                case "toggleSiteShield":
                    HandleToggleSiteShield(JsonSafe.Str(root, "host"));
                    break;
                case "refreshAdFilters":
                    await HandleRefreshAdFiltersAsync();
                    break;
                case "toggleForceDark":
                    await HandleToggleForceDarkAsync(root);
                    break;
                case "importBrowserBookmarks":
                    HandleImportBrowserBookmarks(JsonSafe.Str(root, "sourceId"));
                    break;
                case "reorderTabs":
                    HandleReorderTabs(JsonSafe.Str(root, "sourceId"), JsonSafe.Str(root, "targetId"));
                    break;
                case "mediaProbe":
                    await HandleMediaProbeAsync();
                    break;
                case "mediaControl":
                    // value defaults to 1.0 when absent. A present non-number makes GetDouble
                    // throw, which ends in the catch below.
                    await HandleMediaControlAsync(JsonSafe.Str(root, "tabId"), JsonSafe.Str(root, "action", "togglePlay"), root.TryGetProperty("value", out var mv) ? mv.GetDouble() : 1.0);
                    break;
                case "setRamLimiter":
                    await HandleSetRamLimiterAsync(root);
                    break;
                case "sleepTab":
                    await HandleSleepTabByIdAsync(JsonSafe.Str(root, "id"));
                    break;
                case "wakeTab":
                    // Waking a tab is done simply by activating it.
                    await ActivateTabAsync(JsonSafe.Str(root, "id"));
                    break;
                case "freezeAllBackgroundTabs":
                    // Uses the same TrimAllMemoryAsync path as the trimMemory message.
                    await TrimAllMemoryAsync();
                    break;
                case "setDpiConfig":
                    HandleSetDpiConfig(root);
                    break;
                case "testDpiDoh":
                    await HandleTestDpiDohAsync();
                    break;
                case "restartApp":
                    HandleRestartApp();
                    break;
                case "setRgxConfig":
                    await HandleSetRgxConfigAsync(root);
                    break;
                case "createProfile":
                    HandleCreateProfile(JsonSafe.Str(root, "name"));
                    break;
                case "openProfileWindow":
                    HandleOpenProfileWindow(JsonSafe.Str(root, "id", "default"));
                    break;
                case "deleteProfile":
                    HandleDeleteProfile(JsonSafe.Str(root, "id"));
                    break;
                case "setTabAutoReload":
                    HandleSetTabAutoReload(JsonSafe.Str(root, "id"), JsonSafe.Int(root, "seconds"));
                    break;
                case "googleAccountAdd":
                    await HandleGoogleAccountAddAsync(JsonSafe.Str(root, "label"), JsonSafe.Str(root, "email"));
                    break;
                case "googleAccountRemove":
                    HandleGoogleAccountRemove(JsonSafe.Str(root, "id"));
                    break;
                case "googleOpenService":
                    // authUser defaults to 0 when absent. GetInt32 throws if the value is not a
                    // number that fits in an Int32.
                    await HandleGoogleOpenServiceAsync(JsonSafe.Str(root, "service", "account"), root.TryGetProperty("authUser", out var gau) ? gau.GetInt32() : 0);
                    break;
                case "printPage":
                    {
                        var tab = GetActiveTab();
                        // Same guard as for DevTools: the print UI opens only when there is an
                        // active tab with a created WebView2 core.
                        if (tab != null && tab.View?.CoreWebView2 is CoreWebView2 cw)
                        {
                            cw.ShowPrintUI();
                        }
                        break;
                    }
                case "savePdf":
                    await HandleSavePdfAsync();
                    break;
                case "translatePage":
                    await HandleTranslatePageAsync(JsonSafe.Str(root, "targetLang", "tr"));
                    break;

                case "passwordSave":
                    // The site, username and password strings are passed to _passwords in that
                    // order. State is then re-synced before the notice is posted.
                    _passwords.AddOrUpdate(JsonSafe.Str(root, "site"), JsonSafe.Str(root, "username"), JsonSafe.Str(root, "password"));
                    SyncStateToChrome();
                    PostToChrome(new { type = "notify", message = "Giriş bilgisi DPAPI kasasına şifrelenerek kaydedildi." });
                    break;
                case "passwordDelete":
                    _passwords.Remove(JsonSafe.Str(root, "id"));
                    SyncStateToChrome();
                    break;
                case "passwordGenerate":
                    // The generated password is only sent back to the UI; it is not stored here.
                    PostToChrome(new { type = "generatedPassword", password = PasswordVault.GenerateStrongPassword() });
                    break;
                case "passwordAutofill":
                    await HandleAutofillPasswordAsync(JsonSafe.Str(root, "id"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged under the "IPC" category and no error reply is posted, so the UI
            // gets no answer for a failed message.
            MythrilLog.Error("IPC", "Chrome message dispatch failed", ex);
        }
    }
}
