/*
 * Drives a local proxy over real loopback sockets: each test starts a throwaway listener as the
 * origin, points a TcpClient at the proxy's port and checks the bytes that come out on the far
 * side. The tests cover CONNECT tunnels, absolute-form HTTP requests, unreachable targets, option
 * clamping and shutdown, and one test checks that SocketsHttpHandler with a ConnectCallback can
 * reach a host name that does not resolve by using the port alone. All stream reads in the helpers
 * go through ReadAsync, so a stalled relay raises TimeoutException after 5 s instead of hanging.
 * ReadHeadAsync takes one byte at a time so it never consumes bytes past the blank line that ends
 * a head.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MythrilBrowser.Tests;

public class ProxyTests
{
    [Fact]
    public async Task ConnectTunnelSplitsClientHelloAndRelaysBothWays()
    {
        var origin = Listen();
        using var proxy = new DpiPrivacyProxy();
        proxy.Configure(null, null, splitTls: true, chunkBytes: 4);
        using var client = new TcpClient("127.0.0.1", proxy.Start());
        var cs = client.GetStream();
        // The origin is accepted only after the CONNECT is sent, because the test expects the
        // proxy to dial the origin in response to it.
        await SendAsync(cs, $"CONNECT 127.0.0.1:{Port(origin)} HTTP/1.1\r\n\r\n");
        using var up = await origin.AcceptTcpClientAsync();
        var us = up.GetStream();
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", await ReadHeadAsync(cs));

        // A handshake record (type 22, TLS 1.0) holding a 10-byte ClientHello (handshake type 1).
        var hello = new byte[] { 22, 3, 1, 0, 10, 1, 0, 0, 6, 3, 3, 9, 9, 9, 9 };
        await cs.WriteAsync(hello, 0, hello.Length);
        // With chunkBytes 4, the 10-byte body is cut into 4 + 6 bytes, and each piece is
        // re-wrapped in its own record header (22,3,1,0,4 and then 22,3,1,0,6). So the 15 bytes
        // that go in come out as 10 header bytes plus the same 10 body bytes, 20 in all.
        Assert.Equal(new byte[] { 22, 3, 1, 0, 4, 1, 0, 0, 6, 22, 3, 1, 0, 6, 3, 3, 9, 9, 9, 9 }, await ReadExactAsync(us, 20));

        // Once the hello is through, the test expects data to be relayed unchanged in both
        // directions.
        await SendAsync(us, "pong");
        Assert.Equal("pong", Encoding.ASCII.GetString(await ReadExactAsync(cs, 4)));
        await SendAsync(cs, "ping");
        Assert.Equal("ping", Encoding.ASCII.GetString(await ReadExactAsync(us, 4)));
        Assert.Equal(1, proxy.TlsSplits); // counted before the relays start
    }

    [Fact]
    public async Task PlainHttpIsForwardedInOriginFormWithoutProxyConnection()
    {
        var origin = Listen();
        using var proxy = new DpiPrivacyProxy();
        using var client = new TcpClient("127.0.0.1", proxy.Start());
        var cs = client.GetStream();
        // The request uses absolute-form with a Proxy-Connection header. The origin should see the
        // origin-form /path?q=1, with that header gone and Connection: close added.
        await SendAsync(cs, $"GET http://127.0.0.1:{Port(origin)}/path?q=1 HTTP/1.1\r\nHost: 127.0.0.1\r\nProxy-Connection: keep-alive\r\n\r\n");
        using (var up = await origin.AcceptTcpClientAsync())
        {
            Assert.Equal("GET /path?q=1 HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n", await ReadHeadAsync(up.GetStream()));
            await SendAsync(up.GetStream(), "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nhi");
        }
        // ReadAllAsync reads to end of stream, so this returns only after the origin's socket is
        // closed at the end of the using block and the proxy closes the client side.
        Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nhi", await ReadAllAsync(cs));
    }

    [Theory]
    [InlineData("CONNECT 127.0.0.1:{0} HTTP/1.1\r\n\r\n")]
    [InlineData("GET http://127.0.0.1:{0}/ HTTP/1.1\r\n\r\n")]
    public async Task UnreachableTargetAnswers502(string request)
    {
        // Binding port 0 and then stopping the listener gives a port that was free a moment ago
        // and now has nothing listening on it, so the proxy's dial is refused.
        var closed = Listen();
        int port = Port(closed);
        closed.Stop();
        using var proxy = new DpiPrivacyProxy();
        using var client = new TcpClient("127.0.0.1", proxy.Start());
        // Both the CONNECT case and the absolute-form GET case are expected to get a 502 head
        // followed by a closed connection, which ReadAllAsync waits for.
        await SendAsync(client.GetStream(), string.Format(request, port));
        Assert.StartsWith("HTTP/1.1 502 Bad Gateway\r\n", await ReadAllAsync(client.GetStream()));
    }

    [Fact]
    public void ConfigureClampsChunkSize()
    {
        using var proxy = new DpiPrivacyProxy();
        // Values below and above the allowed range are clamped: 1 becomes 2 and 99 becomes 40.
        proxy.Configure("quad9", null, true, 1);
        Assert.Equal(2, proxy.SplitChunkBytes);
        proxy.Configure("quad9", null, true, 99);
        Assert.Equal(40, proxy.SplitChunkBytes);
    }

    [Fact]
    public void StopEndsListening()
    {
        using var proxy = new DpiPrivacyProxy();
        int port = proxy.Start();
        Assert.True(proxy.IsRunning);
        // A second Start while the proxy is running returns the port already in use.
        Assert.Equal(port, proxy.Start());
        proxy.Stop();
        Assert.False(proxy.IsRunning);
        // After Stop nothing accepts on that port, so the connect done by the TcpClient
        // constructor throws.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
    }

    [Fact]
    public async Task SocketsHttpHandlerReadsChunkedAndSizedResponses()
    {
        var server = Listen();
        var heads = new List<string>();
        // The server task answers two connections in turn, one response each, and records each
        // request head. heads is read only after serving has been awaited.
        var serving = Task.Run(async () =>
        {
            foreach (var response in new[]
            {
                "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nContent-Type: text/plain\r\n\r\n3\r\nabc\r\n2;x=1\r\nde\r\n0\r\n\r\n",
                "HTTP/1.1 404 Not Found\r\nContent-Length: 2\r\nX-A: 1\r\n\r\nno"
            })
            {
                using var c = await server.AcceptTcpClientAsync();
                heads.Add(await ReadHeadAsync(c.GetStream()));
                await SendAsync(c.GetStream(), response);
            }
        });
        // The host does not resolve: the callback alone decides where to connect.
        var handler = new SocketsHttpHandler { ConnectCallback = (ctx, ct) => new ValueTask<Stream>(new TcpClient("127.0.0.1", ctx.DnsEndPoint.Port).GetStream()) };
        using var http = new HttpClient(handler);
        string url = $"http://doh.test:{Port(server)}/q?x=1";

        var chunked = await http.GetAsync(url);
        Assert.Equal("abcde", await chunked.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", chunked.Content.Headers.ContentType.MediaType);
        // The server disposes each connection after one response, so each GetAsync is served by
        // its own accepted connection and its own recorded head.
        var sized = await http.GetAsync(url);
        Assert.Equal(HttpStatusCode.NotFound, sized.StatusCode);
        Assert.Equal("no", await sized.Content.ReadAsStringAsync());
        Assert.Equal("1", sized.Headers.GetValues("X-A").Single());
        await serving;
        // Host keeps the unresolvable name and port from the URL, which shows that the callback
        // changes only where the socket connects.
        Assert.StartsWith($"GET /q?x=1 HTTP/1.1\r\nHost: doh.test:{Port(server)}\r\n", heads[0]);
        Assert.Contains("Connection: close\r\n", heads[0]);
    }

    private static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Listeners bind port 0, so the OS picks the port and this reads it back.
    /// </summary>
    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    private static Task SendAsync(Stream s, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        return s.WriteAsync(bytes, 0, bytes.Length);
    }

    // Reads give up after 5 s, so a broken relay fails the test instead of hanging it.
    private static async Task<int> ReadAsync(Stream s, byte[] buf, int offset, int count)
    {
        var read = s.ReadAsync(buf, offset, count);
        // WhenAny returns whichever task finished first, and the read's result is awaited only if
        // the read won.
        if (await Task.WhenAny(read, Task.Delay(5000)) != read) throw new TimeoutException();
        return await read;
    }

    private static async Task<string> ReadHeadAsync(Stream s)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        while (!sb.ToString().EndsWith("\r\n\r\n") && await ReadAsync(s, b, 0, 1) == 1) sb.Append((char)b[0]);
        return sb.ToString();
    }

    private static async Task<byte[]> ReadExactAsync(Stream s, int count)
    {
        var buf = new byte[count];
        // Reads until count bytes have arrived. If the stream ends first, the rest of the buffer
        // stays zero and no exception is thrown.
        for (int read = 0, n; read < count && (n = await ReadAsync(s, buf, read, count - read)) > 0; read += n) { }
        return buf;
    }

    private static async Task<string> ReadAllAsync(Stream s)
    {
        var sb = new StringBuilder();
        var buf = new byte[4096];
        // Reads until the peer closes, decoding each block as ASCII on its own.
        for (int n; (n = await ReadAsync(s, buf, 0, buf.Length)) > 0;) sb.Append(Encoding.ASCII.GetString(buf, 0, n));
        return sb.ToString();
    }
}
