/*
 * Runs the real chrome page from src/ui in headless Chromium, with scripts that imitate
 * window.chrome.webview, and checks it against the host's message switch. The page gets one state
 * message and every data-send control is pressed. The dumped DOM then carries a JSON result
 * describing what rendered and listing every message the page posted. Next the test scans
 * MythrilBrowser.App.cs for each case label. It requires the page to send that message type with
 * exactly the fields the case reads.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MythrilBrowser.Tests;

public class ChromePageTests
{
    // Stands in for WebView2's window.chrome.webview: keeps what the page posts, holds its message listeners.
    private const string StandIn = "<script>var sent=[],hs=[];window.chrome={webview:{postMessage:m=>sent.push(JSON.parse(JSON.stringify(m))),addEventListener:(t,f)=>hs.push(f)}};</script>";

    // Feeds a state, notes whether its tab and bookmark show, presses every control and writes down what was sent.
    private const string Driver = """
<script>setTimeout(()=>{hs.forEach(f=>f({data:{type:'state',forceReload:true,tabs:[{id:'t1',title:'Sekme1',url:'https://a.test/',active:true},{id:'t2',sleeping:true}],activeTabId:'t1',
bookmarks:[{id:'b1',title:'YerImi1',url:'https://b.test/'}],downloads:[{id:'d'}],sidebarApps:[{id:'s',name:'A'}],activeSidebarAppId:'s',workspaces:[{id:'default'},{id:'w'}],
extensions:[{id:'e'}],crxExtensions:[{id:'c'}],passwords:[{id:'p'}],googleAccounts:[{id:'g'}],profiles:[{id:'p'}],browserSources:[{id:'x'}]}}));
var r={tab:document.querySelector('#tabs').textContent.includes('Sekme1'),bookmark:document.querySelector('#bmb').textContent.includes('YerImi1')};
document.querySelector('#sZ').value='';document.querySelectorAll('[data-send]').forEach(e=>{e.dispatchEvent(new MouseEvent('mousedown',{bubbles:true}));e.click()});
document.querySelector('#tSel').value='t2';document.querySelector('[data-send=toggleSplitView]').click();hs.forEach(f=>f({data:{type:'twoFaSetup',ok:true,error:'Talimat'}}));
r.mem=document.querySelector('#mem').textContent;r.a2f=document.querySelector('#a2f').textContent;r.sent=sent;var p=document.createElement('pre');p.id='result';p.textContent=JSON.stringify(r);document.body.append(p)},200)</script>
""";

    [Fact]
    public void EveryControlSendsTheFieldsItsCaseReads_AndStateShowsTabAndBookmark()
    {
        // Walks up from the test output folder until it finds a folder that contains src.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "src"))) root = Path.GetDirectoryName(root)!;
        var dir = AccountServiceTests.NewDir();
        // Copies the ui files so the harness page sits next to mythril.js and the files it loads.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "src", "ui"))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        var harness = Path.Combine(dir, "harness.html");
        // The webview script is inserted just before mythril.js so the page finds
        // window.chrome.webview when it starts, and the driver is appended after the page.
        File.WriteAllText(harness, File.ReadAllText(Path.Combine(dir, "index.html")).Replace("<script src=mythril.js>", StandIn + "<script src=mythril.js>") + Driver);
        // --virtual-time-budget lets the driver's 200 ms timer run before --dump-dom prints the
        // DOM to standard output.
        using var chromium = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --log-level=3 " +
            $"--disable-component-update --disable-sync --user-data-dir=\"{Path.Combine(dir, "p")}\" --virtual-time-budget=5000 --dump-dom {new Uri(harness).AbsoluteUri}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit();
        // The dump HTML-escapes the text of the result element, so it is decoded before JSON
        // parsing.
        var result = JsonDocument.Parse(WebUtility.HtmlDecode(Regex.Match(dom, "<pre id=\"result\">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value)).RootElement;
        Assert.True(result.GetProperty("tab").GetBoolean());
        Assert.True(result.GetProperty("bookmark").GetBoolean());
        // The state carried no memory figure, so the text shows 0 MB with two tabs, one of them
        // sleeping.
        Assert.Equal("0 MB · 2 sekme (1 uyuyor)", result.GetProperty("mem").GetString());
        Assert.EndsWith("Talimat", result.GetProperty("a2f").GetString());
        var all = result.GetProperty("sent").EnumerateArray().ToList();
        // #sZ was emptied before the controls were pressed, so settingsChanged falling back to
        // defaultZoom 100 is what this checks.
        Assert.Equal(100, all.First(m => m.GetProperty("type").GetString() == "settingsChanged").GetProperty("settings").GetProperty("defaultZoom").GetInt32());
        // The split button names a tab only when the selector holds another one than the active tab.
        Assert.Equal(new[] { false, true }, all.Where(m => m.GetProperty("type").GetString() == "toggleSplitView").Select(m => m.TryGetProperty("tabId", out _)));
        // Maps each message type to the field names of every message of that type, leaving out
        // "type".
        var sent = result.GetProperty("sent").EnumerateArray().ToLookup(m => m.GetProperty("type").GetString()!, m => m.EnumerateObject().Select(p => p.Name).Where(n => n != "type"));

        // Each case's block runs to the next case; one handing root to its handler reads its fields there.
        var app = File.ReadAllText(Path.Combine(root, "src", "MythrilBrowser.App.cs"));
        // Each case label names one message type, and its block runs from that label to the next
        // one or to the end of the file.
        var cases = Regex.Matches(app, "case \"(\\w+)\":");
        Assert.NotEmpty(cases);
        for (int i = 0; i < cases.Count; i++)
        {
            var type = cases[i].Groups[1].Value;
            var block = app.Substring(cases[i].Index, (i + 1 < cases.Count ? cases[i + 1].Index : app.Length) - cases[i].Index);
            Assert.True(sent.Contains(type), "not sent: " + type);
            if (block.Contains("(root)")) continue;
            // Matches JsonSafe calls on root and root.TryGetProperty calls. Only one of the two
            // groups is filled per match, so joining them gives the field name.
            var reads = Regex.Matches(block, "JsonSafe\\.\\w+\\(root, \"(\\w+)\"|root\\.TryGetProperty\\(\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value + m.Groups[2].Value);
            // The type prefix makes a failure name the case. Comparing sorted distinct names fails
            // on any field the page omits or sends without the case reading it.
            Assert.Equal(type + ": " + string.Join(",", reads.Distinct().OrderBy(n => n)), type + ": " + string.Join(",", sent[type].SelectMany(n => n).Distinct().OrderBy(n => n)));
        }
    }
}
