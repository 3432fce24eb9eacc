/*
 * Drives a real BrowserForm through the Browser harness by posting the JSON messages the chrome
 * page would send. It then checks the host's effects: the state and notify messages posted back,
 * the active BrowserTab's fields, its WebView2 bounds, visibility and recorded calls, and files in
 * the profile folder. Each test opens its own Browser on a fresh data root and disposes it.
 * Because Send lets the UI thread settle, the assertion after each message sees that message's
 * effect. Fields no message exposes are read or written on BrowserForm through reflection.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MythrilBrowser.Tests;

public class BrowserWindowTests
{
    [Fact]
    public void Ready_SendsFullStateAndMemoryStats_AndCloseEndsTheWindow()
    {
        using var b = new Browser();
        b.Send(new { type = "ready" });
        // The reply to "ready" is a full state with forceReload set, holding the single startup
        // tab, plus at least one memoryStats message.
        Assert.True(b.State.GetProperty("forceReload").GetBoolean());
        Assert.Equal(1, b.State.GetProperty("tabs").GetArrayLength());
        Assert.NotEmpty(b.Posted("memoryStats"));
        b.Send(new { type = "closeWindow" });
        Assert.True(Browser.OnUi(() => b.Form.IsDisposed));
    }

    [Fact]
    public void Navigate_NormalizesInput_AndPlacesTheTabView()
    {
        using var b = new Browser();
        // Sent before any page is loaded, yet the rectangle still becomes the tab view's bounds
        // once navigation creates the view.
        b.Send(new { type = "viewportBounds", x = 10, y = 80, width = 600, height = 400 });
        b.Send(new { type = "navigate", input = "example.com/a" });
        Assert.Equal("https://example.com/a", b.Active.Url);
        Assert.Equal(new Rectangle(10, 80, 600, 400), Browser.OnUi(() => b.Active.View!.Bounds));
        Assert.True(Browser.OnUi(() => b.Active.View!.Visible));
        // Text with a space is treated as a search: it is percent-encoded as UTF-8 (ı becomes
        // %C4%B1) into the chosen engine's query URL.
        b.Send(new { type = "navigate", input = "mythril tarayıcı", searchEngine = "duckduckgo" });
        Assert.Equal("https://duckduckgo.com/?q=mythril%20taray%C4%B1c%C4%B1", b.Active.Url);
        // With httpsOnly, host:port input goes to https. Further down, httpsOnly false sends a
        // private-range IP with a port to http.
        b.Send(new { type = "navigate", input = "localhost:8080/x", httpsOnly = true });
        Assert.Equal("https://localhost:8080/x", b.Active.Url);
        b.Send(new { type = "goBack" });
        Assert.StartsWith("https://duckduckgo.com/", b.Active.Url);
        b.Send(new { type = "goForward" });
        // Blank input changes nothing, so the URL stays where goForward left it.
        b.Send(new { type = "navigate", input = " " });
        Assert.Equal("https://localhost:8080/x", b.Active.Url);
        b.Send(new { type = "reload" });
        b.Send(new { type = "hardReload" });
        b.Send(new { type = "printPage" });
        b.Send(new { type = "openDevTools" });
        // Calls lists, in order, what the tab's CoreWebView2 was asked to do; the hard reload goes
        // through the DevTools Page.reload method with ignoreCache true.
        Assert.Equal(new[] { "Reload", "Page.reload {\"ignoreCache\":true}", "ShowPrintUI", "OpenDevToolsWindow" }, b.Active.View!.CoreWebView2.Calls);
        Assert.Contains(b.State.GetProperty("history").EnumerateArray(), h => h.GetProperty("url").GetString() == "https://example.com/a");
        b.Send(new { type = "navigate", input = "192.168.1.5:3000", httpsOnly = false });
        Assert.Equal("http://192.168.1.5:3000", b.Active.Url);
        var view = b.Active.View!;
        // Opening a tab hides the view of the tab that was active before.
        b.Send(new { type = "newTab" });
        Assert.False(Browser.OnUi(() => view.Visible));
    }

    [Fact]
    public void Tabs_NewActivateCloseReopenPinMuteGroupDuplicate()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://a.test/" });
        string first = b.Active.Id;
        // The new tab starts with an empty URL and becomes the active tab.
        b.Send(new { type = "newTab" });
        Assert.Equal(2, b.Tabs.Count);
        Assert.Equal("", b.Active.Url);
        b.Send(new { type = "activateTab", id = first });
        Assert.Equal(first, b.Active.Id);
        b.Send(new { type = "pinTab", id = first });
        b.Send(new { type = "toggleMuteTab", id = first });
        b.Send(new { type = "setTabGroup", id = first, color = "#ff0000" });
        // Muting sets both the tab's flag and its WebView's IsMuted.
        Assert.True(b.Active.Pinned && b.Active.Muted && b.Active.View!.CoreWebView2.IsMuted);
        // The duplicate copies the URL and group colour and becomes active.
        b.Send(new { type = "duplicateTab", id = first });
        Assert.Equal(3, b.Tabs.Count);
        Assert.Equal(("https://a.test/", "#ff0000"), (b.Active.Url, b.Active.GroupColor));
        b.Send(new { type = "closeTab", id = b.Active.Id });
        Assert.Equal(2, b.Tabs.Count);
        b.Send(new { type = "closeTab", id = first });
        b.Send(new { type = "closeTab", id = b.Active.Id });
        Assert.Single(b.Tabs);
        b.Send(new { type = "reopenClosedTab" });
        Assert.Equal("https://a.test/", b.Active.Url);
        b.Send(new { type = "closeOtherTabs", id = b.Active.Id });
        Assert.Single(b.Tabs);
    }

    [Fact]
    public void Tabs_CloseToTheRightKeepsPinned_AndSplitSwaps()
    {
        using var b = new Browser();
        string first = b.Active.Id;
        b.Send(new { type = "newTab" });
        string second = b.Active.Id;
        b.Send(new { type = "pinTab", id = second });
        b.Send(new { type = "newTab" });
        // Closing to the right of the first tab removes the unpinned third tab but keeps the
        // pinned second one.
        b.Send(new { type = "closeTabsRight", id = first });
        Assert.Equal(new[] { first, second }, b.Tabs.Select(t => t.Id));
        // No message sets a split partner, so the field is written directly. The swap then makes
        // the split tab active and the old active tab the split one.
        Browser.OnUi(() => { typeof(BrowserForm).GetField("_splitTabId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(b.Form, first); return 0; });
        b.Send(new { type = "swapSplitView" });
        Assert.Equal((first, second), (b.Active.Id, b.Get<string>("_splitTabId")));
    }

    [Fact]
    public void Page_FindZoomViewSourceTranslateReaderAndPip()
    {
        using var b = new Browser();
        // With no page loaded, picture-in-picture and reader mode only answer with a notify
        // message.
        b.Send(new { type = "togglePip" });
        b.Send(new { type = "toggleReaderMode" });
        Assert.Contains("Okuma modu", b.LastNotify);
        b.Send(new { type = "navigate", input = "https://zoom.test/page" });
        var page = b.Active.View!.CoreWebView2;
        // Fakes what page scripts return: 3 for the find script, the JSON string "none" for the
        // video probe, and null for anything else.
        page.ScriptHandler = s => s.Contains("window.find") ? "3" : s.Contains("pictureInPicture") ? "\"none\"" : null;
        b.Send(new { type = "findInPage", query = "it's" });
        Assert.Equal(3, b.Posted("findResult").Last().GetProperty("count").GetInt32());
        Assert.Contains("const q = \"it\\u0027s\";", page.Scripts.Last());
        b.Send(new { type = "findInPage", query = "x", clear = true });
        // Clearing reports a count of 0.
        Assert.Equal(0, b.Posted("findResult").Last().GetProperty("count").GetInt32());
        b.Send(new { type = "togglePip" });
        // With no video on the page, the picture-in-picture toggle notifies instead.
        Assert.Contains("video", b.LastNotify);
        b.Send(new { type = "toggleReaderMode" });
        Assert.Contains("mythril-reader-overlay", page.Scripts.Last());

        // Two steps give 1.2, so each step adds 0.1 to 1.0. The factor is saved per host in
        // zooms.json and applied again on any page of that host, while another host gets 1.0.
        b.Send(new { type = "zoomTab", action = "in" });
        b.Send(new { type = "zoomTab", action = "in" });
        Assert.Equal(1.2, b.Active.View!.ZoomFactor, 3);
        Assert.Contains("zoom.test", File.ReadAllText(Path.Combine(b.DataDir, "zooms.json")));
        b.Send(new { type = "navigate", input = "https://other.test/" });
        Assert.Equal(1.0, b.Active.View!.ZoomFactor, 3);
        b.Send(new { type = "navigate", input = "https://zoom.test/b" });
        Assert.Equal(1.2, b.Active.View!.ZoomFactor, 3);
        // Reset removes the host's entry from the file.
        b.Send(new { type = "zoomTab", action = "reset" });
        Assert.DoesNotContain("zoom.test", File.ReadAllText(Path.Combine(b.DataDir, "zooms.json")));

        b.Send(new { type = "translatePage", targetLang = "en" });
        // The current address is percent-encoded into the u parameter, with the target language in
        // tl and sl set to auto.
        Assert.Equal("https://translate.google.com/translate?sl=auto&tl=en&u=https%3A%2F%2Fzoom.test%2Fb", b.Active.Url);
        b.Send(new { type = "viewSource" });
        Assert.StartsWith("view-source:https://translate.google.com/", b.Active.Url);
    }

    [Fact]
    public void Workspaces_CreateSwitchDelete_AndSessionIsRestored()
    {
        // The first window's data root is kept so a second window can check the saved session.
        string root;
        using (var b = new Browser())
        {
            root = b.DataRoot;
            b.Send(new { type = "navigate", input = "https://home.test/" });
            // Creating a workspace makes it active and moves the active tab into it.
            b.Send(new { type = "createWorkspace", name = "İş" });
            string ws = b.Get<string>("_activeWorkspaceId");
            Assert.Equal(ws, b.Active.WorkspaceId);
            b.Send(new { type = "switchWorkspace", id = "default" });
            Assert.Equal("https://home.test/", b.Active.Url);
            // Switching back to the new workspace leaves the tab of the default workspace
            // sleeping.
            b.Send(new { type = "switchWorkspace", id = ws });
            Assert.True(b.Tabs.First(t => t.Url == "https://home.test/").Sleeping);
            // Deleting the workspace moves its tabs to "default", leaving that as the only
            // workspace.
            b.Send(new { type = "deleteWorkspace", id = ws });
            Assert.Single(b.Get<List<WorkspaceItem>>("_workspaces"));
            Assert.All(b.Tabs, t => Assert.Equal("default", t.WorkspaceId));
        }
        // A new form on the same root restores the tab, with ids of the form
        // tab-<number>-<number>.
        using var again = new Browser(dataRoot: root);
        Assert.Contains(again.Tabs, t => t.Url == "https://home.test/");
        Assert.All(again.Tabs, t => Assert.Matches("^tab-\\d+-\\d+$", t.Id));
    }

    [Fact]
    public void NewTab_OpensCustomHomepage_AndPrivateWindowUsesATemporaryFolder()
    {
        using var b = new Browser();
        b.Send(new { type = "settingsChanged", settings = new { homepageMode = "custom", homepageUrl = "start.test" } });
        b.Send(new { type = "newTab" });
        Assert.Equal("https://start.test", b.Active.Url);
        // The private window keeps its profile under the temp path, and that folder is deleted
        // when the window closes.
        b.Send(new { type = "openPrivateWindow" });
        var priv = Browser.OnUi(() => Application.OpenForms.OfType<BrowserForm>().Last());
        string dir = Browser.OnUi(() => (string)typeof(BrowserForm).GetField("_dataDir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(priv));
        Assert.StartsWith(Path.GetTempPath(), dir);
        Browser.OnUi(() => { priv.Close(); return 0; });
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void SavePdf_WritesTheFileChosenInTheDialog()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://pdf.test/" });
        string path = Path.Combine(b.DataRoot, "sayfa-cikti.pdf");
        // The answerer starts before savePdf is sent, so it is already waiting for the dialog with
        // this title when the dialog opens. The notify message afterwards names the saved file.
        var answer = Browser.AnswerDialog("PDF olarak kaydet", path);
        b.Send(new { type = "savePdf" });
        answer.Wait();
        Assert.True(File.Exists(path));
        Assert.Contains("sayfa-cikti.pdf", b.LastNotify);
    }
}
