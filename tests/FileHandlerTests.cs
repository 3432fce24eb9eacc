/*
 * Checks the dialog-driven file features: theme import, media picking, profile bundle export and
 * import, and exporting or launching a Gecko profile. Each dialog is answered with a path, and the
 * test then inspects what lands under the data folder. Answered starts the dialog answer, sends
 * the message that opens the dialog, then waits for the answer to finish. UseGeckoStandIn points
 * MYTHRIL_GECKO_PATH at a shell script in the repository's stubs folder and
 * MYTHRIL_GECKO_STANDIN_LOG at a log under the data root, so a launch can be checked by reading
 * that log.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace MythrilBrowser.Tests;

public class FileHandlerTests
{
    private static void Answered(string title, string text, Action send)
    {
        var answer = Browser.AnswerDialog(title, text);
        send();
        answer.Wait();
    }

    private static string UseGeckoStandIn(Browser b)
    {
        var log = Path.Combine(b.DataRoot, "gecko.log");
        Environment.SetEnvironmentVariable("MYTHRIL_GECKO_STANDIN_LOG", log);
        // The path climbs four levels from the test output directory to reach the stubs folder.
        Environment.SetEnvironmentVariable("MYTHRIL_GECKO_PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/gecko/gecko-standin.sh")));
        return log;
    }

    [Fact]
    public void OpenThemeDialog_UnpacksEmbeddedMediaAndActivatesTheTheme()
    {
        using var b = new Browser();
        var file = Path.Combine(b.DataRoot, "gece.mythrilthem");
        // The image is referenced by a mythril.media URL, and its bytes are embedded as base64
        // under the same name. "AQID" is expected back as the bytes 1, 2, 3.
        File.WriteAllText(file, """{"background":{"type":"image","image":{"src":"https://mythril.media/bg.png"}},"embeddedMedia":{"bg.png":{"data":"AQID"}}}""");
        Answered("Tema dosyas", file, () => b.Send(new { type = "openThemeDialog" }));

        var src = b.State.GetProperty("theme").GetProperty("background").GetProperty("image").GetProperty("src").GetString()!;
        // Import rewrites src to name the stored file. The escaped path after the host is relative
        // to the media folder.
        var stored = Path.Combine(b.DataDir, "media", Uri.UnescapeDataString(src.Substring("https://mythril.media/".Length)));
        Assert.EndsWith("-bg.png", stored);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(stored));
        // The embedded data is stripped from the saved active theme once the media is written out.
        Assert.DoesNotContain("embeddedMedia", File.ReadAllText(Path.Combine(b.DataDir, "active-theme.json")));
        Assert.Equal("Tema yüklendi: gece.mythrilthem", b.LastNotify);
        b.Dispose();

        // The same path runs for a theme given on the command line.
        using var started = new Browser(themeFile: file);
        // A theme given at start is applied asynchronously, so the test waits for the file.
        Browser.Until(() => File.Exists(Path.Combine(started.DataDir, "active-theme.json")));
        Assert.Contains("-bg.png", File.ReadAllText(Path.Combine(started.DataDir, "active-theme.json")));
    }

    [Fact]
    public void PickFile_StoresAUniqueCopy_AndScalesImagesAbove4KUnlessOff()
    {
        using var b = new Browser();
        var png = Path.Combine(b.DataRoot, "genis resim.png");
        // The image is 5000 × 1000, wider than the 3840 limit the first pick expects.
        using (var bmp = new Bitmap(5000, 1000)) bmp.Save(png, ImageFormat.Png);
        Size Pick(object message)
        {
            Answered("Medya dosyas", png, () => b.Send(message));
            var picked = b.Posted("filePicked").Last();
            var name = picked.GetProperty("name").GetString()!;
            Assert.Equal("https://mythril.media/" + Uri.EscapeDataString(name), picked.GetProperty("url").GetString());
            Assert.Equal("background", picked.GetProperty("target").GetString());
            using var stored = Image.FromFile(Path.Combine(b.DataDir, "media", name));
            Assert.Equal(ImageFormat.Png, stored.RawFormat);
            return stored.Size;
        }
        // By default the width is cut to 3840 and the aspect ratio kept: 1000 × 3840 / 5000 = 768.
        Assert.Equal(new Size(3840, 768), Pick(new { type = "pickFile", target = "background" }));
        // auto4K = false keeps the original size.
        Assert.Equal(new Size(5000, 1000), Pick(new { type = "pickFile", target = "background", auto4K = false }));
        // Both picks stored a separate copy whose name ends with the original name, so the second
        // pick did not overwrite the first.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(b.DataDir, "media"), "*genis resim.png").Length);
    }

    [Fact]
    public void ExportProfileBundle_ZipsTheProfileFilesTheOptionsAskFor()
    {
        using var b = new Browser();
        b.Send(new { type = "toggleBookmark", url = "https://a.test/", title = "A" });
        b.Send(new { type = "settingsChanged", settings = new { searchEngine = "bing" } });
        File.WriteAllText(Path.Combine(b.DataDir, "media", "m.png"), "x");
        var zip = Path.Combine(b.DataRoot, "yedek.zip");
        // Media and workspaces are switched off, so only bookmarks and settings should be packed.
        Answered("Profil paketini d", zip, () => b.Send(new { type = "exportProfileBundle", options = new { media = false, workspaces = false } }));

        using var archive = new ZipArchive(File.OpenRead(zip));
        // The media file written above is absent because media = false.
        Assert.Equal(new[] { "bookmarks.json", "settings.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        Assert.Contains("a.test", new StreamReader(archive.GetEntry("bookmarks.json")!.Open()).ReadToEnd());
    }

    [Fact]
    public void ImportProfileBundle_ReloadsTheProfile_AndSkipsEntriesOutsideIt()
    {
        using var b = new Browser();
        var zip = Path.Combine(b.DataRoot, "paket.zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
        {
            // The last entry climbs out of the profile folder and must be skipped.
            foreach (var (name, text) in new[] { ("bookmarks.json", """[{"Id":"b1","Title":"Geri","Url":"https://geri.test/"}]"""),
                ("settings.json", """{"searchEngine":"duckduckgo"}"""), ("session.json", """{"workspaces":[{"Id":"is","Name":"İş"}]}"""), ("../kacak.txt", "x") })
            {
                using var w = new StreamWriter(archive.CreateEntry(name).Open());
                w.Write(text);
            }
        }
        Answered("Profil paketini i", zip, () => b.Send(new { type = "importProfileBundle" }));

        Assert.Equal("Profil paketi içe aktarıldı.", b.LastNotify);
        Assert.Equal("https://geri.test/", b.State.GetProperty("bookmarks")[0].GetProperty("url").GetString());
        Assert.Equal("duckduckgo", b.State.GetProperty("settings").GetProperty("searchEngine").GetString());
        Assert.Equal("duckduckgo", b.Get<string>("_searchEngine"));
        // The imported workspace comes first, and "default" is still listed after it.
        Assert.Equal(new[] { "is", "default" }, b.State.GetProperty("workspaces").EnumerateArray().Select(w => w.GetProperty("id").GetString()));
        // The path above the data folder stays empty, so the escaping entry was not written.
        Assert.False(File.Exists(Path.Combine(b.DataDir, "..", "kacak.txt")));
    }

    [Fact]
    public void ExportGecko_WritesTheProfileIntoTheFolderChosen()
    {
        using var b = new Browser();
        // A random name gives a folder that does not exist yet, so the test finds exactly the
        // folder it created.
        var name = "gecko-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // Mono's folder dialog has no path box: the user makes a new folder in it, names it and picks it.
        var answer = Task.Run(() => System.Diagnostics.Process.Start("bash", "-c \"until w=$(xdotool search --name 'Browse For Folder' 2>/dev/null | head -1); [ -n \\\"$w\\\" ]; do sleep 0.2; done; sleep 0.5; " +
            $"xdotool windowfocus --sync $w; xdotool key Tab Tab Tab space; xdotool type --delay 5 {name}; xdotool key --delay 300 Return End Return\"")!.WaitForExit(20000));
        b.Send(new { type = "exportGecko", theme = new { colors = new { accent = "#ff8800" } } });
        answer.Wait();

        // The notice ends with the exported folder's path.
        var dir = b.LastNotify.Substring("Gecko profili dışa aktarıldı: ".Length);
        Assert.Equal(name, Path.GetFileName(dir));
        Assert.Contains("#ff8800", File.ReadAllText(Path.Combine(dir, "chrome", "userChrome.css")));
    }

    [Fact]
    public void LaunchExternalGecko_ExportsIntoTheProfileAndStartsGecko_OrNotifiesWhenMissing()
    {
        using var b = new Browser();
        var theme = new { colors = new { bg = "#ffffff" } };
        // A path that does not exist makes the launch fail with a notice instead of starting a
        // process.
        Environment.SetEnvironmentVariable("MYTHRIL_GECKO_PATH", Path.Combine(b.DataRoot, "yok"));
        b.Send(new { type = "launchExternalGecko", theme });
        Assert.Equal("Gecko tarayıcısı bulunamadı (MYTHRIL_GECKO_PATH).", b.LastNotify);

        var log = UseGeckoStandIn(b);
        b.Send(new { type = "launchExternalGecko", theme });
        var dir = Path.Combine(b.DataDir, "gecko-profile");
        // The script writes its arguments asynchronously, so the test waits until the log ends
        // with a full line.
        Browser.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
        // The exported folder is passed as the profile.
        Assert.Equal($"-profile {dir} -no-remote\n", File.ReadAllText(log));
        Assert.Contains("content-theme\", 1", File.ReadAllText(Path.Combine(dir, "user.js")));
    }

    [Fact]
    public void SwitchEngine_StoresTheChoice_AndGeckoGetsTheActiveTheme()
    {
        using var b = new Browser();
        // The active theme is set before switching, so the switch must use it.
        b.Send(new { type = "themeChanged", theme = new { colors = new { accent = "#00aa55" } } });
        var log = UseGeckoStandIn(b);
        b.Send(new { type = "switchEngine" });
        // The log appears only once the engine has been started.
        Browser.Until(() => File.Exists(log));
        Assert.Equal("gecko", JsonNode.Parse(File.ReadAllText(Path.Combine(b.DataDir, "settings.json")))!["engine"]!.GetValue<string>());
        Assert.Contains("#00aa55", File.ReadAllText(Path.Combine(b.DataDir, "gecko-profile", "chrome", "userChrome.css")));
    }
}
