/*
 * Exercises user script and style extensions and store-installed extensions through Browser,
 * sending the same messages the window sends and checking fields read by name, the posted state,
 * the files written and the calls recorded on the web views. AddFromDialog writes a file, answers
 * the open dialog with its path and waits until the extension list holds it. The store tests point
 * MYTHRIL_STORE_UPDATE_URL at a local server, either ExtensionStoreStandIn serving a packed folder
 * or an HttpListener returning what Crx builds. They then check what is installed, loaded,
 * persisted or refused.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using MythrilBrowser.Stubs;

namespace MythrilBrowser.Tests;

public class ExtensionTests
{
    private static UserExtension AddFromDialog(Browser b, string file, string content)
    {
        File.WriteAllText(file, content);
        // The dialog answer is started before the message that opens the dialog and is waited on
        // after it.
        var answer = Browser.AnswerDialog("Uzant", file);
        b.Send(new { type = "addExtensionDialog" });
        answer.Wait();
        // The add finishes asynchronously, so this waits until an entry named after the file
        // appears. The new entry is then taken as the last one in the list.
        Browser.Until(() => b.Get<List<UserExtension>>("_extensions").Any(e => e.Name == Path.GetFileName(file)));
        return b.Get<List<UserExtension>>("_extensions").Last();
    }

    [Fact]
    public void UserScript_RunsInOpenAndNewTabs_ToggleOffLeavesFutureViews_RemoveDeletesIt()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://a.test/" });
        // The already open tab's core is kept so the test can show the script also reaches views
        // that existed before the add.
        var open = b.Active.View!.CoreWebView2;
        const string code = "console.log('mythril-selam');";
        var ext = AddFromDialog(b, Path.Combine(b.DataRoot, "selam.js"), code);
        Assert.Equal(("script", true), (ext.Kind, ext.Enabled));
        Assert.Equal(code, File.ReadAllText(Path.Combine(b.DataDir, "extensions", ext.Id + ".js")));
        Assert.Equal("selam.js", b.State.GetProperty("extensions")[0].GetProperty("name").GetString());
        // Scripts holds what ran immediately, and DocumentScripts holds what is registered for
        // future documents. The extension must be in both.
        Assert.Contains(code, open.Scripts);
        Assert.Contains(code, open.DocumentScripts);
        b.Send(new { type = "newTab" });
        b.Send(new { type = "navigate", input = "https://b.test/" });
        var fresh = b.Active.View!.CoreWebView2;
        Assert.Contains(code, fresh.DocumentScripts);

        b.Send(new { type = "toggleExtension", id = ext.Id, enabled = false });
        foreach (var core in new[] { open, fresh })
            Assert.Contains("RemoveScriptToExecuteOnDocumentCreated " + (core.DocumentScripts.ToList().IndexOf(code) + 1), core.Calls);
        b.Send(new { type = "newTab" });
        b.Send(new { type = "navigate", input = "https://c.test/" });
        // A view created while the extension is off never gets it.
        Assert.DoesNotContain(code, b.Active.View!.CoreWebView2.DocumentScripts);
        b.Send(new { type = "toggleExtension", id = ext.Id, enabled = true });
        // Re-enabling runs the script again in the open tab: once at the add and once now, so two
        // in total.
        Assert.Equal(2, open.Scripts.Count(s => s == code));

        b.Send(new { type = "removeExtension", id = ext.Id });
        Assert.Empty(b.Get<List<UserExtension>>("_extensions"));
        Assert.Empty(Directory.GetFiles(Path.Combine(b.DataDir, "extensions")));
        // Removal rewrites the saved list as an empty JSON array and deletes the stored .js file.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(b.DataDir, "extensions.json")));
    }

    [Fact]
    public void Styles_PageStyleIsAStyleElement_ChromeCssGoesToTheBrowserPage_AndBothReloadAtStart()
    {
        // root outlives the first Browser so the second one can start on the same data.
        string root;
        using (var b = new Browser())
        {
            root = b.DataRoot;
            b.Send(new { type = "navigate", input = "https://a.test/" });
            var page = b.Active.View!.CoreWebView2;
            Assert.Equal("style", AddFromDialog(b, Path.Combine(root, "koyu.css"), "body{color:red}").Kind);
            Assert.Contains("createElement('style');s.textContent=\"body{color:red}\"", page.Scripts.Last());
            // The ".chrome.css" ending selects chromeStyle, while a plain ".css" file gives a page
            // style.
            Assert.Equal("chromeStyle", AddFromDialog(b, Path.Combine(root, "arayuz.chrome.css"), ".tab{x:1}").Kind);
            Assert.Contains("mythril-ext-css", b.Chrome.Scripts.Last());
            Assert.Contains(".tab{x:1}", b.Chrome.Scripts.Last());
            // Chrome CSS runs only in the browser's own page and never in web content.
            Assert.DoesNotContain(page.Scripts.Concat(page.DocumentScripts), s => s.Contains(".tab{x:1}"));
        }
        using var again = new Browser(dataRoot: root);
        Assert.Equal(2, again.Get<List<UserExtension>>("_extensions").Count);
        Browser.Until(() => again.Active.View != null);
        // After the restart, the page style is registered again for documents, and the chrome CSS
        // is not.
        var scripts = again.Active.View!.CoreWebView2.DocumentScripts;
        Assert.Contains(scripts, s => s.Contains("body{color:red}"));
        Assert.DoesNotContain(scripts, s => s.Contains(".tab{x:1}"));
    }

    [Fact]
    public void Store_SearchInstallToggleRemove_ThroughTheStandIn()
    {
        var folder = Directory.CreateDirectory(Path.Combine(AccountServiceTests.NewDir(), "karanlik")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "js"));
        File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"name\":\"Karanlık Okuyucu\",\"version\":\"1.2.3\",\"manifest_version\":3}");
        File.WriteAllText(Path.Combine(folder, "js", "main.js"), "// main");
        // Port 0 gives the store a free port.
        using var store = new ExtensionStoreStandIn(0, new[] { folder });
        Environment.SetEnvironmentVariable("MYTHRIL_STORE_UPDATE_URL", $"http://127.0.0.1:{store.Port}/crx");
        // The id is computed from the folder with the same IdFor the store uses, so the install
        // request matches what it serves.
        string id = ExtensionStoreStandIn.IdFor(folder);
        using var b = new Browser();

        b.Send(new { type = "storeSearch", query = " " });
        b.Send(new { type = "storeSearch", query = "karanlık okuyucu" });
        // The blank query opened nothing, so the start tab plus one search tab gives a count of 2.
        // The query is percent-encoded as UTF-8: ı becomes %C4%B1 and the space becomes %20.
        Assert.Equal((2, "https://chromewebstore.google.com/search/karanl%C4%B1k%20okuyucu"), (b.Tabs.Count, b.Active.Url));

        // The id is taken from the last segment of the detail URL.
        b.Send(new { type = "storeInstall", input = "https://chromewebstore.google.com/detail/karanlik-okuyucu/" + id });
        Browser.Until(() => b.Get<List<CrxExtension>>("_crxExtensions").Count == 1);
        var crx = b.Get<List<CrxExtension>>("_crxExtensions")[0];
        Assert.Equal((id, "Karanlık Okuyucu", "1.2.3", true), (crx.Id, crx.Name, crx.Version, crx.Enabled));
        string installed = Path.Combine(b.DataDir, "crx", id);
        Assert.Equal("// main", File.ReadAllText(Path.Combine(installed, "js", "main.js")));
        // Exactly one extension is loaded into the chrome profile, and it comes from the installed
        // copy under crx/id.
        var loaded = Assert.Single(b.Chrome.Profile.Extensions);
        Assert.Equal(installed, loaded.Folder);
        Assert.Contains(id, File.ReadAllText(Path.Combine(b.DataDir, "crx-extensions.json")));

        // Disabling reaches both the loaded extension and the posted state.
        b.Send(new { type = "toggleCrxExtension", id, enabled = false });
        Assert.False(loaded.IsEnabled);
        Assert.False(b.State.GetProperty("crxExtensions")[0].GetProperty("enabled").GetBoolean());
        b.Send(new { type = "removeCrxExtension", id });
        Assert.Empty(b.Chrome.Profile.Extensions);
        Assert.False(Directory.Exists(installed));
        Assert.Equal(0, b.State.GetProperty("crxExtensions").GetArrayLength());
    }

    /// <summary>
    /// Builds a package whose fifth byte carries the given version, followed by a zip holding a
    /// single entry under the given name with a small manifest.
    /// </summary>
    private static byte[] Crx(int version, string entry)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable. The archive must be disposed before ToArray so
        // that its directory is written.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(archive.CreateEntry(entry).Open()))
            w.Write("{\"name\":\"x\",\"version\":\"1\"}");
        return new byte[] { 0x43, 0x72, 0x32, 0x34, (byte)version, 0, 0, 0, 2, 0, 0, 0, 7, 7 }.Concat(zip.ToArray()).ToArray();
    }

    [Fact]
    public void StoreInstall_RefusesInputWithoutAnId_ANonCrx3File_AndAnEntryOutsideItsFolder()
    {
        // A listener on port 0 finds a free port and is then stopped, because HttpListener needs a
        // fixed prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        byte[] payload = Crx(2, "manifest.json");
        // The lambda captures the payload variable itself, so reassigning it further down changes
        // the reply to the next request.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await http.GetContextAsync();
                ctx.Response.OutputStream.Write(payload, 0, payload.Length);
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("MYTHRIL_STORE_UPDATE_URL", $"http://127.0.0.1:{port}/crx");
        using var b = new Browser();
        // 32 copies of 'a' give an id of valid form, so these requests reach the download.
        string id = new string('a', 32);

        // The id in this URL is rejected before any download, and the notice arrives
        // synchronously.
        b.Send(new { type = "storeInstall", input = "https://chromewebstore.google.com/detail/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdef" });
        Assert.Contains("Geçerli bir uzantı kimliği", b.LastNotify);
        b.Send(new { type = "storeInstall", input = id });
        // Each attempt posts one notice. Counting them shows when this attempt has ended.
        Browser.Until(() => b.Posted("notify").Count == 2);
        Assert.Equal("Uzantı yüklenemedi.", b.LastNotify);
        // The package is now version 3, but its entry path climbs out of the install folder, and
        // nothing may be written.
        payload = Crx(3, "../../evil.json");
        b.Send(new { type = "storeInstall", input = id });
        Browser.Until(() => b.Posted("notify").Count == 3);
        Assert.Equal("Uzantı yüklenemedi.", b.LastNotify);
        Assert.False(File.Exists(Path.Combine(b.DataDir, "evil.json")));
        Assert.False(Directory.Exists(Path.Combine(b.DataDir, "crx", id)));
        Assert.Empty(b.Get<List<CrxExtension>>("_crxExtensions"));
    }
}
