/*
 * Exercises the browser window's message handlers through a test harness. Each test sends
 * anonymous-object messages with Send, then checks tab objects, the posted state, private fields
 * read by name through Get, and files written under the data folder. Reads of control properties
 * are wrapped in Browser.OnUi, and Browser.Until polls for effects that arrive later, such as
 * timer ticks. The covered flows are split view and tab reordering, sleeping and auto-reload,
 * profiles, restart, the RAM limiter, media probing and the rgx settings block.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace MythrilBrowser.Tests;

public class TabHandlerTests
{
    /// <summary>
    /// Opens a new tab, navigates it and returns whichever tab is active afterwards; the tests rely
    /// on that being the new tab.
    /// </summary>
    private static BrowserTab Open(Browser b, string url)
    {
        b.Send(new { type = "newTab" });
        b.Send(new { type = "navigate", input = url });
        return b.Active;
    }

    [Fact]
    public void SplitView_WakesNextTabBesideActive_TogglesOff_AndReorderMovesTab()
    {
        using var b = new Browser();
        // The viewport is sent before split view is toggled so that the split tab can be laid out
        // from it.
        b.Send(new { type = "viewportBounds", x = 0, y = 80, width = 800, height = 400 });
        b.Send(new { type = "navigate", input = "https://a.test/" });
        var first = b.Active;
        var second = Open(b, "https://b.test/");
        // The first tab is put to sleep so that toggling split view has to wake it again.
        b.Send(new { type = "sleepTab", id = first.Id });
        b.Send(new { type = "toggleSplitView" });
        Assert.Equal(first.Id, b.State.GetProperty("splitTabId").GetString());
        Assert.False(first.Sleeping || first.View!.CoreWebView2.IsSuspended);
        // With an 800-wide viewport at y 80, the split tab takes the right half: x 400 and width
        // 400, with the same top and height.
        Assert.Equal(new Rectangle(400, 80, 400, 400), Browser.OnUi(() => first.View!.Bounds));
        b.Send(new { type = "toggleSplitView" });
        // After toggling off, the private split id field holds an empty string.
        Assert.Equal("", b.Get<string>("_splitTabId"));
        // Dropping the second tab onto the first moves it ahead, and the saved session.json then
        // lists b.test before a.test.
        b.Send(new { type = "reorderTabs", sourceId = second.Id, targetId = first.Id });
        Assert.Equal(new[] { second, first }, b.Tabs);
        var session = File.ReadAllText(Path.Combine(b.DataDir, "session.json"));
        Assert.True(session.IndexOf("b.test") < session.IndexOf("a.test"));
    }

    [Fact]
    public void SleepTab_SparesActive_AndAutoReloadRunsUntilStoppedOrClosed()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://a.test/" });
        var first = b.Active;
        var second = Open(b, "https://b.test/");
        // The second tab is active, so its sleep request is expected to be refused, while the
        // first tab sleeps and its view is suspended.
        b.Send(new { type = "sleepTab", id = second.Id });
        b.Send(new { type = "sleepTab", id = first.Id });
        Assert.True(first.Sleeping && first.View!.CoreWebView2.IsSuspended && !second.Sleeping);
        b.Send(new { type = "wakeTab", id = first.Id });
        Assert.False(first.Sleeping);
        // The timer dictionary is fetched once and observed live, so the emptiness checks below
        // see the handler's later removals.
        var timers = b.Get<Dictionary<string, System.Windows.Forms.Timer>>("_autoReloadTimers");
        b.Send(new { type = "setTabAutoReload", id = first.Id, seconds = 1 });
        // A 1-second interval lets Until see a Reload call on the fake CoreWebView2 without a long
        // wait.
        Browser.Until(() => first.View!.CoreWebView2.Calls.Contains("Reload"));
        // Zero seconds turns auto-reload off and removes the tab's timer.
        b.Send(new { type = "setTabAutoReload", id = first.Id, seconds = 0 });
        Assert.Empty(timers);
        b.Send(new { type = "setTabAutoReload", id = first.Id, seconds = 5 });
        // Closing the tab is also expected to drop its timer, here a 5-second one.
        b.Send(new { type = "closeTab", id = first.Id });
        Assert.Empty(timers);
    }

    [Fact]
    public void Profiles_CreateOpenAndDeleteOnlyWhenClosed()
    {
        using var b = new Browser();
        // A non-ASCII name checks that the stored name round-trips unchanged; the profile's folder
        // is named by its id, not its name.
        b.Send(new { type = "createProfile", name = "İş" });
        var profiles = b.State.GetProperty("profiles");
        Assert.Equal(("default", "İş"), (profiles[0].GetProperty("id").GetString(), profiles[1].GetProperty("name").GetString()));
        string id = profiles[1].GetProperty("id").GetString()!, dir = Path.Combine(b.DataRoot, "Mythril", "Profiles", id);
        // Opening the profile window is expected to write session.json in that profile's folder.
        b.Send(new { type = "openProfileWindow", id });
        Assert.True(File.Exists(Path.Combine(dir, "session.json")));
        // While that window is open, deletion is refused and the notification text is checked.
        b.Send(new { type = "deleteProfile", id });
        Assert.Equal("Bu profil silinemez.", b.LastNotify);
        // The profile window is taken to be the last open BrowserForm. Closing it allows the
        // second delete, which removes the folder and leaves only the default profile.
        Browser.OnUi(() => { Application.OpenForms.OfType<BrowserForm>().Last().Close(); return 0; });
        b.Send(new { type = "deleteProfile", id });
        Assert.False(Directory.Exists(dir));
        Assert.Equal(1, b.State.GetProperty("profiles").GetArrayLength());
    }

    [Fact]
    public void RestartApp_StartsTheProgramWithTheProfile_AndClosesTheWindow()
    {
        using var b = new Browser();
        // Restart is expected to dispose the current form and leave the started process in a
        // private field.
        b.Send(new { type = "restartApp" });
        var child = b.Get<Process>("_restartedProcess");
        try
        {
            Assert.True(Browser.OnUi(() => b.Form.IsDisposed));
            Assert.EndsWith("MythrilBrowser.exe\" --profile=default", child.StartInfo.Arguments);
            // Waiting a second and finding the child still alive shows that it started and did not
            // exit at once. The finally block kills it so no instance outlives the test.
            Thread.Sleep(1000);
            Assert.False(child.HasExited);
        }
        finally { if (!child.HasExited) child.Kill(); }
    }

    [Fact]
    public void RamLimiter_SleepsIdleTabs_ThenLeastUsedOverLimit_SparingPinnedAndActive()
    {
        using var b = new Browser();
        var old = Open(b, "https://old.test/");
        var recent = Open(b, "https://recent.test/");
        var pinned = Open(b, "https://pinned.test/");
        b.Send(new { type = "pinTab", id = pinned.Id });
        Open(b, "https://active.test/");
        // Backdating old by two hours makes it the only idle tab.
        old.LastActiveUtc = DateTime.UtcNow.AddHours(-2);
        // With a limit of 1000000 MB the tabs are not over budget, so only the idle rule applies
        // and old alone sleeps.
        b.Send(new { type = "setRamLimiter", enabled = true, limitMb = 1000000 });
        Assert.Equal(new[] { old }, b.Tabs.Where(t => t.Sleeping));
        Assert.Contains("\"ramLimiter\":{\"enabled\":true", File.ReadAllText(Path.Combine(b.DataDir, "settings.json")));
        // A 1 MB limit forces the least-used pass: recent sleeps too, while the pinned tab and the
        // active tab are spared.
        b.Send(new { type = "setRamLimiter", enabled = true, limitMb = 1 });
        Assert.Equal(new[] { old, recent }, b.Tabs.Where(t => t.Sleeping));
        // The last memoryStats message reports the same count, 2 sleeping tabs.
        Assert.Equal(2, b.Posted("memoryStats").Last().GetProperty("sleepingTabs").GetInt32());
        b.Send(new { type = "setRamLimiter", enabled = false });
        Assert.False(b.Get<System.Windows.Forms.Timer>("_ramTimer").Enabled);
    }

    [Fact]
    public void MediaProbe_ListsEachTabsAnswer_AndControlScriptGoesToThatTab()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://video.test/" });
        var first = b.Active;
        var second = Open(b, "https://b.test/");
        b.Send(new { type = "mediaProbe" });
        // Before any script handler is set, the probe yields an empty list.
        Assert.Equal(0, b.Posted("mediaList").Last().GetProperty("items").GetArrayLength());
        // The handler answers any script with one paused video, so the first tab is the only one
        // that reports media.
        first.View!.CoreWebView2.ScriptHandler = s => "[{\"kind\":\"video\",\"paused\":true}]";
        b.Send(new { type = "mediaProbe" });
        var item = Assert.Single(b.Posted("mediaList").Last().GetProperty("items").EnumerateArray());
        Assert.Equal((first.Id, "video"), (item.GetProperty("tabId").GetString(), item.GetProperty("kind").GetString()));
        b.Send(new { type = "mediaControl", tabId = second.Id, action = "volume", value = 0.5 });
        // The injected control script clamps the value to the range 0 to 1 inside the page.
        Assert.Contains("e.volume=Math.min(1,Math.max(0,0.5))", second.View!.CoreWebView2.Scripts.Last());
        // The first tab received one probe script per mediaProbe, so two in all.
        Assert.Equal(2, first.View!.CoreWebView2.Scripts.Count(s => s.Contains("audio,video")));
    }

    [Fact]
    public void SetRgxConfig_StoresConfigInSettings_AndSendsFullState()
    {
        using var b = new Browser();
        // A config object is stored under settings.rgx, and the full state is posted.
        b.Send(new { type = "setRgxConfig", config = new { rules = new[] { "a+" } } });
        Assert.Equal("a+", b.State.GetProperty("settings").GetProperty("rgx").GetProperty("rules")[0].GetString());
        // Without a config property, the message's other fields (here only mode) replace the
        // stored block, so the earlier rules are gone from settings.json.
        b.Send(new { type = "setRgxConfig", mode = "strict" });
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(b.DataDir, "settings.json")))!;
        Assert.Equal("{\"mode\":\"strict\"}", saved["rgx"]!.ToJsonString());
    }
}
