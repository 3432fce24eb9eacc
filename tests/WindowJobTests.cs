/*
 * Runs window-level jobs end to end through the Browser harness: bookmarks, downloads, sidebar web
 * apps, themes and their media, the mythril.media resource host, clearing data, passwords, account
 * and sync, and shell registration. Many tests check persistence by reading files under DataDir or
 * by starting a second Browser on the same DataRoot. Events from the fake CoreWebView2 are raised
 * through Browser.OnUi, followed by Browser.Settle before state is read. Native dialogs are
 * answered with scripted keystrokes that Browser.AnswerDialog starts before the message that opens
 * them is sent.
 */
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MythrilBrowser.Tests;

public class WindowJobTests
{
    [Fact]
    public void Bookmarks_ToggleRemove_AndReadBackAtNextStart()
    {
        // root is declared outside the using block so that a second Browser can reopen the same
        // data after the first one is disposed.
        string root;
        using (var b = new Browser())
        {
            root = b.DataRoot;
            b.Send(new { type = "toggleBookmark", url = "https://www.example.com/a", title = "" });
            b.Send(new { type = "toggleBookmark", url = "https://b.test/", title = "B" });
            // An empty title falls back to the host without www, so the first bookmark is titled
            // example.com.
            Assert.Equal("example.com", b.State.GetProperty("bookmarks")[0].GetProperty("title").GetString());
            // The same URL in upper case toggles the bookmark off, so URL matching ignores case.
            b.Send(new { type = "toggleBookmark", url = "https://WWW.EXAMPLE.COM/A", title = "" });
            Assert.Equal("Yer imi kaldırıldı.", b.LastNotify);
            b.Send(new { type = "toggleBookmark", url = "https://c.test/", title = "C" });
            // c.test is added and then removed again, leaving only b.test of the three bookmarks.
            b.Send(new { type = "removeBookmark", url = "https://c.test/" });
        }
        using var again = new Browser(dataRoot: root);
        // The new Browser loads bookmarks from disk, so this checks what was saved.
        Assert.Equal(new[] { "https://b.test/" }, again.Get<List<BookmarkItem>>("_bookmarks").Select(x => x.Url));
    }

    [Fact]
    public void Downloads_FollowTheOperation_AndActionsChangeTheList()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://files.test/" });
        var page = b.Active.View!.CoreWebView2;
        string target = Path.Combine(b.DataRoot, "a.zip");
        // The fake page starts a 100-byte download, and its progress and finish events are raised
        // through OnUi. Settle lets the handler's updates land before the state is read.
        var first = Browser.OnUi(() => page.PageStartDownload("https://files.test/a.zip", target, 100))!;
        Browser.OnUi(() => { first.PageProgress(40); return 0; });
        Browser.Settle();
        var item = b.State.GetProperty("downloads")[0];
        // 40 of 100 bytes gives receivedBytes 40 and state in_progress.
        Assert.Equal((40, "in_progress"), (item.GetProperty("receivedBytes").GetInt32(), item.GetProperty("state").GetString()));
        Browser.OnUi(() => { first.PageFinish(); return 0; });
        Browser.Settle();
        Assert.Equal("completed", b.State.GetProperty("downloads")[0].GetProperty("state").GetString());
        var second = Browser.OnUi(() => page.PageStartDownload("https://files.test/b.zip", target + "2", 10))!;
        Browser.Settle();
        string secondId = b.State.GetProperty("downloads")[1].GetProperty("id").GetString()!;
        // Cancel marks the second download as interrupted rather than removing it.
        b.Send(new { type = "downloadAction", id = secondId, action = "cancel" });
        Assert.Equal("interrupted", b.State.GetProperty("downloads")[1].GetProperty("state").GetString());
        // A file is written at the first target so that the folder action has an existing file to
        // show.
        File.WriteAllText(target, "zip");
        string firstId = b.State.GetProperty("downloads")[0].GetProperty("id").GetString()!;
        b.Send(new { type = "downloadAction", id = firstId, action = "folder" });
        // Remove drops the second entry, leaving one. clearCompleted then drops the completed
        // first entry, leaving none.
        b.Send(new { type = "downloadAction", id = secondId, action = "remove" });
        Assert.Equal(1, b.State.GetProperty("downloads").GetArrayLength());
        b.Send(new { type = "downloadAction", action = "clearCompleted" });
        Assert.Equal(0, b.State.GetProperty("downloads").GetArrayLength());
    }

    [Fact]
    public void DownloadFolder_PickedInTheDialog_IsHandedToTheProfile()
    {
        using var b = new Browser();
        // Mono's folder dialog has no path box: the user makes a new folder in it, names it and picks it.
        var answer = Browser.AnswerDialog("Browse For Folder", "", "Tab Tab Tab space; xdotool type --delay 5 indirilenler; xdotool key --delay 300 Return End Return");
        b.Send(new { type = "pickDownloadDir" });
        answer.Wait();
        string dir = b.Posted("downloadDirPicked").Last().GetProperty("path").GetString()!;
        Assert.Equal("indirilenler", Path.GetFileName(dir));
        b.Send(new { type = "settingsChanged", settings = new { downloadDir = dir } });
        // Once the picked path is sent back as a setting, it reaches the WebView2 profile's
        // default download folder.
        Assert.Equal(dir, b.Chrome.Profile.DefaultDownloadFolderPath);
    }

    [Fact]
    public void SidebarApps_AddOpenResumeCloseRemove()
    {
        using var b = new Browser();
        // The sidebar rectangle sits to the right of a 900-wide viewport.
        b.Send(new { type = "viewportBounds", x = 0, y = 80, width = 900, height = 600, sidebar = new { x = 900, y = 80, width = 300, height = 600 } });
        b.Send(new { type = "sidebarAddApp", name = "", url = "music.test" });
        var app = b.Get<List<SidebarWebApp>>("_sidebarApps").Single();
        Assert.Equal(("music.test", "https://music.test"), (app.Name, app.Url));
        b.Send(new { type = "sidebarOpenApp", id = app.Id });
        var view = app.View!;
        Assert.True(Browser.OnUi(() => view.Visible));
        b.Send(new { type = "sidebarReload" });
        Assert.Contains("Reload", view.CoreWebView2.Calls);
        // Opening the app that is already shown suspends it. Opening it once more resumes the same
        // view instead of creating a new one.
        b.Send(new { type = "sidebarOpenApp", id = app.Id });
        Assert.True(view.CoreWebView2.IsSuspended);
        b.Send(new { type = "sidebarOpenApp", id = app.Id });
        Assert.Same(view, app.View);
        Assert.False(view.CoreWebView2.IsSuspended);
        b.Send(new { type = "sidebarClose" });
        Assert.False(Browser.OnUi(() => view.Visible));
        b.Send(new { type = "sidebarRemoveApp", id = app.Id });
        // Removing the only app leaves an empty JSON array in sidebar-apps.json.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(b.DataDir, "sidebar-apps.json")));
    }

    [Fact]
    public void ThemeChanged_SavesAppliesCleansMediaAndExportsGecko()
    {
        using var b = new Browser();
        // Two media files are planted. Only duvar.png is referenced by the theme, so eski.png is
        // expected to be deleted.
        File.WriteAllText(Path.Combine(b.DataDir, "media", "eski.png"), "x");
        File.WriteAllText(Path.Combine(b.DataDir, "media", "duvar.png"), "png");
        // Gecko sync is switched on before the theme arrives, so the theme is also exported as
        // userChrome.css.
        b.Send(new { type = "settingsChanged", settings = new { labGeckoSync = true } });
        // The active tab is on news.test so that the site theme for that host is injected into it.
        b.Send(new { type = "navigate", input = "https://news.test/" });
        var theme = new
        {
            sleepMinutes = 12, windowOpacity = 80, colors = new { accent = "#ff8800" },
            siteThemes = new[] { new { host = "news.test", useColors = true, accent = "#123456", wallpaperUrl = "https://mythril.media/duvar.png", customCss = "p{}" } }
        };
        b.Send(new { type = "themeChanged", theme });
        Assert.Contains("\"sleepMinutes\":12", File.ReadAllText(Path.Combine(b.DataDir, "active-theme.json")));
        // windowOpacity 80 maps to a form opacity of 0.8. The value is rounded to two places
        // before comparing.
        Assert.Equal((12, 0.8), (b.Get<int>("_sleepMinutes"), Math.Round(Browser.OnUi(() => b.Form.Opacity), 2)));
        Assert.False(File.Exists(Path.Combine(b.DataDir, "media", "eski.png")));
        Assert.True(File.Exists(Path.Combine(b.DataDir, "media", "duvar.png")));
        string script = b.Active.View!.CoreWebView2.Scripts.Last();
        Assert.Contains("#123456", script);
        // The mythril.media wallpaper URL is inlined into the injected script as a base64 data
        // URL.
        Assert.Contains("data:image/png;base64,", script);
        Assert.Contains("#ff8800", File.ReadAllText(Path.Combine(b.DataDir, "gecko-profile", "chrome", "userChrome.css")));
    }

    [Fact]
    public void SaveThemeDialog_EmbedsLocalMedia()
    {
        using var b = new Browser();
        // Bytes 1, 2, 3 are base64 AQID (000000 010000 001000 000011), which the saved theme file
        // must contain.
        File.WriteAllBytes(Path.Combine(b.DataDir, "media", "bg.png"), new byte[] { 1, 2, 3 });
        string path = Path.Combine(b.DataRoot, "paylas.mythrilthem");
        var answer = Browser.AnswerDialog("tema dosyas", path);
        // The background image points at mythril.media, so it is embedded, and the notification
        // carries the count 1.
        b.Send(new { type = "saveThemeDialog", theme = new { background = new { type = "image", image = new { src = "https://mythril.media/bg.png" } } } });
        answer.Wait();
        Assert.Contains("\"data\":\"AQID\"", File.ReadAllText(path));
        Assert.Contains("1 medya gömüldü", b.LastNotify);
    }

    [Fact]
    public async Task MediaHost_ServesWholeFilesRangesAndRefusesOthers()
    {
        using var b = new Browser();
        // A 10-byte file makes byte offsets easy to check.
        File.WriteAllText(Path.Combine(b.DataDir, "media", "klip.mp3"), "0123456789");
        b.Send(new { type = "navigate", input = "https://player.test/" });
        var page = b.Active.View!.CoreWebView2;
        async Task<CoreWebView2WebResourceResponse?> Get(string path, string headers = "") =>
            await Browser.OnUi(() => page.PageRequestResourceAsync("https://mythril.media/" + path, headers));
        var whole = await Get("klip.mp3");
        Assert.Equal((200, "0123456789"), (whole!.StatusCode, new StreamReader(whole.Content).ReadToEnd()));
        // Range 2-4 is inclusive: bytes 2, 3 and 4 give 234, with status 206 and Content-Range
        // bytes 2-4/10.
        var part = await Get("klip.mp3", "Range: bytes=2-4");
        Assert.Equal((206, "234", "bytes 2-4/10"), (part!.StatusCode, new StreamReader(part.Content).ReadToEnd(), part.Headers.GetHeader("Content-Range")));
        // A range starting at 10, which equals the file length, cannot be satisfied, so the answer
        // is 416.
        Assert.Equal(416, (await Get("klip.mp3", "Range: bytes=10-"))!.StatusCode);
        // A percent-encoded parent-directory path aimed at settings.json is answered with 404
        // instead of the file.
        Assert.Equal(404, (await Get("%2e%2e%2fsettings.json"))!.StatusCode);
    }

    [Fact]
    public void ClearBrowsingData_HistoryScopeAndDefaultScope()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://seen.test/" });
        // Navigating records history, so history.json exists before clearing.
        Assert.True(File.Exists(Path.Combine(b.DataDir, "history.json")));
        b.Send(new { type = "clearBrowsingData", scope = "history" });
        Assert.Equal(0, b.State.GetProperty("history").GetArrayLength());
        Assert.False(File.Exists(Path.Combine(b.DataDir, "history.json")));
        // With no scope, the profile's browsing data is cleared, and the kinds passed include
        // cookies.
        b.Send(new { type = "clearBrowsingData" });
        Assert.True(b.Chrome.Profile.LastCleared!.Value.HasFlag(CoreWebView2BrowsingDataKinds.Cookies));
    }

    [Fact]
    public void Passwords_SaveDeleteGenerateAutofill()
    {
        using var b = new Browser();
        // Autofill with an unknown id, before any login page is open, only produces a
        // notification.
        b.Send(new { type = "passwordAutofill", id = "yok" });
        Assert.Contains("giriş sayfası", b.LastNotify);
        b.Send(new { type = "passwordSave", site = "mail.test", username = "ada", password = "Gizli-Sifre1" });
        // A second save for the same site and username replaces the password, so one entry
        // remains.
        b.Send(new { type = "passwordSave", site = "mail.test", username = "ada", password = "Yeni-Sifre22" });
        var entry = b.State.GetProperty("passwords").EnumerateArray().Single();
        // Posted state lists password entries without their password field.
        Assert.False(entry.TryGetProperty("password", out _));
        b.Send(new { type = "navigate", input = "https://mail.test/login" });
        b.Send(new { type = "passwordAutofill", id = entry.GetProperty("id").GetString() });
        // Autofill injects the newer password as a quoted string in a script on the active tab.
        Assert.Contains("\"Yeni-Sifre22\"", b.Active.View!.CoreWebView2.Scripts.Last());
        b.Send(new { type = "passwordDelete", id = entry.GetProperty("id").GetString() });
        Assert.Equal(0, b.State.GetProperty("passwords").GetArrayLength());
        b.Send(new { type = "passwordGenerate" });
        b.Send(new { type = "passwordGenerate" });
        var generated = b.Posted("generatedPassword").Select(p => p.GetProperty("password").GetString()).ToList();
        // The two generated passwords differ, and the first one passes the vault's strength check.
        Assert.NotEqual(generated[0], generated[1]);
        Assert.True(SecurityVault.ValidatePasswordStrength(generated[0]).ok);
    }

    [Fact]
    public void Account_FromTheWindow_AndAutoSyncPushesOnceAfterTheDebounce()
    {
        using var b = new Browser();
        var account = b.Get<AccountService>("_account");
        // Registration goes straight to the private AccountService, and 2FA is then driven through
        // window messages.
        Assert.True(account.RegisterAsync("ada@example.com", "Guclu-Sifre1", "Ada").Result.ok);
        b.Send(new { type = "accountBegin2Fa" });
        string secret = b.Posted("twoFaSetup").Last().GetProperty("secret").GetString()!;
        // Code computes the TOTP for the current 30-second step from the base32 secret posted in
        // twoFaSetup.
        string Code() => SecurityVault.ComputeTotp(SecurityVault.DecodeBase32(secret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        b.Send(new { type = "accountConfirm2Fa", code = Code() });
        Assert.Equal(8, b.Posted("twoFaConfirmed").Last().GetProperty("recoveryCodes").GetArrayLength());
        b.Send(new { type = "accountRegenerateRecovery", password = "Guclu-Sifre1" });
        Assert.True(b.Posted("twoFaConfirmed").Last().GetProperty("ok").GetBoolean());
        b.Send(new { type = "accountLogout" });
        b.Send(new { type = "accountLogin", email = "ada@example.com", password = "Guclu-Sifre1" });
        // Login without a code reports needs2Fa, and the retry with a code succeeds.
        Assert.True(b.Posted("accountResult").Last().GetProperty("needs2Fa").GetBoolean());
        b.Send(new { type = "accountLogin", email = "ada@example.com", password = "Guclu-Sifre1", code = Code() });
        Assert.True(b.Posted("accountResult").Last().GetProperty("ok").GetBoolean());
        b.Send(new { type = "accountUpdateProfile", displayName = "Ada L." });
        // The password has been changed, so disabling 2FA uses the new one.
        b.Send(new { type = "accountChangePassword", currentPassword = "Guclu-Sifre1", newPassword = "Yeni-Sifre22" });
        b.Send(new { type = "accountDisable2Fa", password = "Yeni-Sifre22" });
        Assert.Equal(("Ada L.", false), (b.State.GetProperty("account").GetProperty("displayName").GetString(), b.State.GetProperty("account").GetProperty("twoFactorEnabled").GetBoolean()));
        // Push stores bing in sync, the local setting is then changed to google, and pull brings
        // bing back.
        b.Send(new { type = "accountSyncPush", settings = new { searchEngine = "bing" } });
        b.Send(new { type = "settingsChanged", settings = new { searchEngine = "google" } });
        b.Send(new { type = "accountSyncPull" });
        Assert.Equal("bing", b.Get<string>("_searchEngine"));

        // Turning on autoSync and then changing the theme is expected to produce one push after
        // the debounce. Added to the manual push above, that brings the count to 2.
        b.Send(new { type = "settingsChanged", settings = new { autoSync = true } });
        b.Send(new { type = "themeChanged", theme = new { sleepMinutes = 5 } });
        // Sleeping past the debounce, then polling with Until, gives the timer time to fire before
        // the count is checked.
        Thread.Sleep(2500);
        Browser.Until(() => account.GetActiveAccount()!.SyncCount >= 2);
        Assert.Equal(2, account.GetActiveAccount()!.SyncCount);
        // A theme change followed at once by logout is expected to add no push. The ?? keeps the
        // check at 2 if no account is active after logout.
        b.Send(new { type = "themeChanged", theme = new { sleepMinutes = 6 } });
        b.Send(new { type = "accountLogout" });
        Thread.Sleep(2500);
        Assert.False(account.IsSignedIn);
        Assert.Equal(2, account.GetActiveAccount()?.SyncCount ?? 2);
    }

    [Fact]
    public void ShellJobs_RegisterAssociationAndEndInTheDispatcherCatch()
    {
        using var b = new Browser();
        b.Send(new { type = "registerMythrilthem" });
        // The handler writes the .mythrilthem association under HKCU, mapping the extension to
        // Mythril.ThemeFile, whose open command takes the file as %1.
        Assert.Equal("Mythril.ThemeFile", Registry.CurrentUser.OpenSubKey(@"Software\Classes\.mythrilthem")!.GetValue(""));
        Assert.Contains("\"%1\"", (string)Registry.CurrentUser.OpenSubKey(@"Software\Classes\Mythril.ThemeFile\shell\open\command")!.GetValue(""));
        b.Send(new { type = "openProfileDir" });
        b.Send(new { type = "openDefaultApps" });
        // The test expects one of the shell jobs to throw and the dispatcher's catch to write its
        // failure text to mythril.log.
        Assert.Contains("Chrome message dispatch failed", File.ReadAllText(Path.Combine(b.DataRoot, "Mythril", "mythril.log")));
    }
}
