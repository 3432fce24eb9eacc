using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MythrilBrowser.Tests;

/// <summary>
/// Opens a BrowserForm on one shared UI thread, with its profile under a fresh data folder, and
/// plays the chrome page through the WebView2 stand-in's page side.
/// </summary>
internal sealed class Browser : IDisposable
{
    private static readonly Control Ui = StartUiThread();
    public readonly BrowserForm Form;
    public readonly string DataRoot;

    private static Control StartUiThread()
    {
        Control? host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            host = new Control();
            host.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host!;
    }

    public Browser(string? themeFile = null, bool privateMode = false, string profileId = "default", string? dataRoot = null)
    {
        DataRoot = dataRoot ?? AccountServiceTests.NewDir();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Form = OnUi(() =>
        {
            var form = new BrowserForm(themeFile, privateMode, profileId);
            form.Show();
            return form;
        });
        Until(() => Chrome != null && Tabs.Count > 0);
    }

    public static T OnUi<T>(Func<T> f) => (T)Ui.Invoke(f);

    public T Get<T>(string field) => OnUi(() => (T)typeof(BrowserForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form));

    public CoreWebView2 Chrome => OnUi(() => Get<WebView2>("_chromeView").CoreWebView2);

    public List<BrowserTab> Tabs => Get<List<BrowserTab>>("_tabs");

    public BrowserTab Active => OnUi(() => Tabs.First(t => t.Id == Get<string>("_activeTabId")));

    public string DataDir => Path.Combine(DataRoot, "Mythril", "Profiles", "default");

    /// <summary>Delivers a web message from the chrome page and lets the UI thread settle.</summary>
    public void Send(object message)
    {
        OnUi(() => { Chrome.PagePostWebMessage(JsonSerializer.Serialize(message)); return 0; });
        Settle();
    }

    public static void Settle()
    {
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(15);
            OnUi(() => 0);
        }
    }

    public static void Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!OnUi(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            Thread.Sleep(20);
        }
    }

    /// <summary>The messages of one type the host posted to the chrome page, oldest first.</summary>
    public List<JsonElement> Posted(string type) =>
        Chrome.Posted.Select(p => JsonDocument.Parse(p).RootElement).Where(e => e.GetProperty("type").GetString() == type).ToList();

    public JsonElement State => Posted("state").Last();

    public string LastNotify => Posted("notify").Last().GetProperty("message").GetString()!;

    /// <summary>
    /// Answers the next dialog with this title as a user would: types the path and presses Return,
    /// or presses the given keys instead.
    /// </summary>
    public static Task AnswerDialog(string title, string text, string? keys = null) => Task.Run(() =>
    {
        string answer = keys ?? $"ctrl+a; xdotool type --delay 5 '{text}'; xdotool key Return";
        var xdotool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash",
            $"-c \"w=$(timeout 20 xdotool search --sync --name '{title}' | head -1); [ -z $w ] && w=$(xdotool search --name . | tail -1); sleep 0.5; xdotool windowfocus --sync $w; xdotool key {answer}\"")
            { UseShellExecute = false })!;
        xdotool.WaitForExit(20000);
    });

    public void Dispose() => OnUi(() => { if (!Form.IsDisposed) Form.Close(); return 0; });
}
