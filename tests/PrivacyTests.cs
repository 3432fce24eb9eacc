/*
 * Covers the privacy features: ad-filter lists downloaded over HTTP and applied to page resource
 * requests, per-host shield toggles, forced dark styling, and the DPI proxy with its
 * DNS-over-HTTPS resolver. Serve and ReadExact are small socket helpers: Serve answers one request
 * with a fixed body, and ReadExact reads an exact number of bytes. Each test changes a setting,
 * then restarts Browser on the same data root where needed to check what is reloaded from disk.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Web.WebView2.Core;
using MythrilBrowser.Stubs;

namespace MythrilBrowser.Tests;

public class PrivacyTests
{
    /// <summary>Serves one HTTP response with this body on 127.0.0.1; answers the port.</summary>
    private static int Serve(string body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var s = client.GetStream();
            // The request is read once into a throwaway buffer, and its content is not checked.
            s.Read(new byte[8192], 0, 8192);
            // Content-Length uses the character count, which equals the byte count only because
            // the body is ASCII.
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
            s.Write(reply, 0, reply.Length);
            // The listener stops after this one reply, so any later request to the port fails.
            listener.Stop();
        });
        // The listener was already started, so its port can be returned before the task accepts a
        // client.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string ReadExact(Stream s, int count)
    {
        var buf = new byte[count];
        // Read may return fewer bytes than asked, so the loop continues until count is reached. A
        // return of 0 means the stream closed early, and the assertion then fails.
        for (int n = 0, r; n < count; n += r) Assert.True((r = s.Read(buf, n, count - n)) > 0);
        return Encoding.ASCII.GetString(buf);
    }

    [Fact]
    public void AdFilters_DownloadedParsedBlockRequests_ShieldOffPerHost_KeptAfterRestart()
    {
        var list = "[Adblock Plus 2.0]\n! comment\n||ads.test^\n@@||ok.ads.test^\n/banner/*.gif\nnews.test##.ad\n||track.test^$third-party\n|https://$script,third-party,domain=example.test\n||cdn.shared.test^$script,domain=one-site.test\n";
        // The second list cannot be reached: the first one still counts.
        Environment.SetEnvironmentVariable("MYTHRIL_ADBLOCK_LISTS", $"http://127.0.0.1:{Serve(list)}/list.txt, http://127.0.0.1:1/none.txt");
        using var b = new Browser();
        b.Send(new { type = "refreshAdFilters" });
        Browser.Until(() => b.Chrome.Posted.Any(p => p.Contains("adFiltersUpdated")));
        Assert.Equal(4, b.Posted("adFiltersUpdated")[0].GetProperty("rules").GetInt32());

        b.Send(new { type = "navigate", input = "https://news.test/" });
        var core = b.Active.View!.CoreWebView2;
        // A null status means the request was let through. 403 means it was blocked.
        int? Status(string url, string headers = "") => core.PageRequestResourceAsync(url, headers).Result?.StatusCode;
        Assert.Equal(403, Status("https://cdn.ads.test/x.js"));
        Assert.Equal(403, Status("https://img.test/banner/1/a.gif"));
        Assert.Equal(403, Status("https://track.test/p"));
        // The exception rule for ok.ads.test overrides the broader ads.test block.
        Assert.Null(Status("https://ok.ads.test/x.js"));
        // A .png does not match the *.gif path rule.
        Assert.Null(Status("https://img.test/banner/a.png"));
        Assert.Null(Status("https://news.test/app.js"));
        // This host's rule is limited to pages on one-site.test, and the page here is news.test.
        Assert.Null(Status("https://cdn.shared.test/lib.js"));

        // The host is sent in mixed case and stored in lower case.
        b.Send(new { type = "toggleSiteShield", host = "News.test" });
        Assert.Null(Status("https://cdn.ads.test/x.js"));
        // Turning the shield off for news.test does not lift blocking for a request whose Referer
        // is another site.
        Assert.Equal(403, Status("https://cdn.ads.test/x.js", "Referer: https://other.test/"));
        Assert.Equal("news.test", b.State.GetProperty("privacy").GetProperty("shieldOff")[0].GetString());
        b.Dispose();

        // The list server answered only once and has stopped, so the 4 rules must come from disk.
        // Toggling news.test again turns its shield back on.
        using var again = new Browser(dataRoot: b.DataRoot);
        again.Send(new { type = "toggleSiteShield", host = "news.test" });
        Assert.Equal(4, again.State.GetProperty("adFilterRules").GetInt32());
        Assert.Equal(0, again.State.GetProperty("privacy").GetProperty("shieldOff").GetArrayLength());
        Assert.Equal(403, again.Active.View!.CoreWebView2.PageRequestResourceAsync("https://ads.test/").Result?.StatusCode);
    }

    [Fact]
    public void ForceDark_ForOneHostOrAll_RunsInOpenTabsAndAfterNavigation()
    {
        using var b = new Browser();
        b.Send(new { type = "navigate", input = "https://dark.test/" });
        // Scripts is the live list of scripts run in this tab, so Last() is always the newest.
        var scripts = b.Active.View!.CoreWebView2.Scripts;
        b.Send(new { type = "toggleForceDark", scope = "site", host = "dark.test", enabled = true });
        Assert.Contains("s.id='mythril-force-dark'", scripts.Last());
        b.Send(new { type = "navigate", input = "https://light.test/" });
        // A host without the site setting gets a script with no force-dark id.
        Assert.DoesNotContain("mythril-force-dark", scripts.Last());
        b.Send(new { type = "navigate", input = "https://dark.test/b" });
        Assert.Contains("s.id='mythril-force-dark'", scripts.Last());
        b.Send(new { type = "toggleForceDark", scope = "site", host = "dark.test", enabled = false });
        // Turning the site off runs a script without the style id.
        Assert.DoesNotContain("s.id=", scripts.Last());
        b.Send(new { type = "toggleForceDark", scope = "all", enabled = true });
        Assert.Contains("s.id='mythril-force-dark'", scripts.Last());
        Assert.Contains("\"ForceDarkAll\":true", File.ReadAllText(Path.Combine(b.DataDir, "privacy.json")));
    }

    [Fact]
    public void Dpi_ConfigAppliesOnRestart_DohFromStandIn_CachedConnectByName_StopsOnClose()
    {
        var dir = AccountServiceTests.NewDir();
        // make-cert.sh must succeed, because the server below loads localhost.pfx from the same
        // folder.
        using (var sh = Process.Start(new ProcessStartInfo("bash", $"make-cert.sh {dir}") { UseShellExecute = false }))
        {
            sh.WaitForExit();
            Assert.Equal(0, sh.ExitCode);
        }
        // Every name the test asks for is in the hosts file, so the proxy never falls back to public resolvers.
        File.WriteAllText(Path.Combine(dir, "hosts"), "127.0.0.1 cloudflare.com\n");
        using var doh = new DohStandIn(0, new X509Certificate2(Path.Combine(dir, "localhost.pfx"), "local"), Path.Combine(dir, "hosts"));
        // A TLS handshake to the server must succeed before the browser is pointed at it.
        using (var tls = new TcpClient("localhost", doh.Port))
            new SslStream(tls.GetStream()).AuthenticateAsClient("localhost");
        var url = $"https://localhost:{doh.Port}/dns-query";

        using var b = new Browser();
        b.Send(new { type = "setDpiConfig", enabled = true, provider = "custom", customDohUrl = url, splitTls = true, chunkBytes = 4 });
        Assert.Contains("Yeniden başlatınca", b.LastNotify);
        // The proxy setting is only saved here and takes effect on the next start.
        Assert.False(b.Get<DpiPrivacyProxy>("_dpi").IsRunning);
        b.Dispose();

        using var again = new Browser(dataRoot: b.DataRoot);
        var proxy = again.Get<DpiPrivacyProxy>("_dpi");
        // The restarted browser's WebView2 environment routes traffic through the proxy's local
        // port.
        Assert.Equal($"--proxy-server=http://127.0.0.1:{proxy.Port}", again.Get<CoreWebView2Environment>("_env").Options!.AdditionalBrowserArguments);
        again.Send(new { type = "testDpiDoh" });
        Browser.Until(() => again.Chrome.Posted.Any(p => p.Contains("dpiDohResult")), 30);
        var result = again.Posted("dpiDohResult")[0];
        // The resolver answered from the hosts file with 127.0.0.1.
        Assert.Equal((true, "127.0.0.1", url), (result.GetProperty("ok").GetBoolean(), result.GetProperty("ip").GetString(), result.GetProperty("endpoint").GetString()));

        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        using var client = new TcpClient("127.0.0.1", proxy.Port);
        var s = client.GetStream();
        var connect = Encoding.ASCII.GetBytes($"CONNECT cloudflare.com:{((IPEndPoint)target.LocalEndpoint).Port} HTTP/1.1\r\n\r\n");
        s.Write(connect, 0, connect.Length);
        using var upstream = target.AcceptTcpClient();
        // 39 is the byte length of "HTTP/1.1 200 Connection Established\r\n\r\n": 8 + 1 + 3 + 1 +
        // 10 + 1 + 11 + 4.
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", ReadExact(s, 39));
        s.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
        Assert.Equal("ping", ReadExact(upstream.GetStream(), 4));
        // The earlier DoH test made the only query. The CONNECT reused its cached answer, which
        // gives one cache hit.
        Assert.Equal((1L, 1L), (proxy.DohQueries, proxy.CacheHits));
        again.Dispose();
        // Disposing the browser also stops the proxy.
        Assert.False(proxy.IsRunning);
    }
}
