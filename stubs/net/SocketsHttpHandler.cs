// Stand-in for System.Net.Http.SocketsHttpHandler (.NET 5+, not on net48): a small working replacement that
// sends one HTTP/1.1 request per connection (Connection: close) over the stream ConnectCallback returns (or a
// TcpClient to the host), with TLS (SslStream, SNI = host) for https. No pooling, no proxy.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace System.Net.Http;

/// <summary>
/// Sends each request over a new connection, writes an HTTP/1.1 head ending in Connection: close,
/// and reads the whole response body into memory before returning it. Unlike the .NET handler,
/// nothing is pooled and no proxy is used.
/// </summary>
internal sealed class SocketsHttpConnectionContext
{
    public SocketsHttpConnectionContext(DnsEndPoint dnsEndPoint, HttpRequestMessage initialRequestMessage)
    {
        DnsEndPoint = dnsEndPoint;
        InitialRequestMessage = initialRequestMessage;
    }

    public DnsEndPoint DnsEndPoint { get; }
    public HttpRequestMessage InitialRequestMessage { get; }
}

internal sealed class SocketsHttpHandler : HttpMessageHandler
{
    /// <summary>
    /// Ignored here, unlike in .NET: connections are never pooled, so this lifetime has no effect.
    /// </summary>
    public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    /// <summary>
    /// Ignored here, unlike in .NET: no proxy is ever used, whatever this is set to.
    /// </summary>
    public bool UseProxy { get; set; } = true;
    public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<IO.Stream>>? ConnectCallback { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var raw = await ConnectAsync(request, uri, cancellationToken).ConfigureAwait(false);
        // Closing the connection is the only way to stop a pending read on net48.
        using (raw)
        using (cancellationToken.Register(raw.Dispose))
        {
            var stream = raw;
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(uri.IdnHost).ConfigureAwait(false);
                stream = ssl;
            }

            byte[]? body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var head = new StringBuilder();
            head.Append(request.Method.Method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
            head.Append("Host: ").Append(request.Headers.Host ?? uri.Authority).Append("\r\n");
            foreach (var h in request.Content == null ? request.Headers : request.Headers.Concat(request.Content.Headers))
            {
                // A Connection header from the caller is dropped, so every connection closes after
                // one response, unlike the keep-alive of the .NET handler.
                if (h.Key is "Host" or "Connection" or "Content-Length" or "Transfer-Encoding") continue;
                head.Append(h.Key).Append(": ").Append(string.Join(", ", h.Value)).Append("\r\n");
            }
            if (body != null) head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length, cancellationToken).ConfigureAwait(false);
            if (body != null) await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return await ReadResponseAsync(new Reader(stream, cancellationToken), request).ConfigureAwait(false);
        }
    }

    private async Task<IO.Stream> ConnectAsync(HttpRequestMessage request, Uri uri, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (ConnectTimeout != Threading.Timeout.InfiniteTimeSpan) cts.CancelAfter(ConnectTimeout);
        if (ConnectCallback != null)
            return await ConnectCallback(new SocketsHttpConnectionContext(new DnsEndPoint(uri.IdnHost, uri.Port), request), cts.Token).ConfigureAwait(false);

        // On cancel the connect closes the TcpClient; on success the stream owns it.
        var tcp = new TcpClient { NoDelay = true };
        await tcp.ConnectAsync(uri.IdnHost, uri.Port, cts.Token).ConfigureAwait(false);
        return tcp.GetStream();
    }

    private static async Task<HttpResponseMessage> ReadResponseAsync(Reader r, HttpRequestMessage request)
    {
        var status = (await r.LineAsync().ConfigureAwait(false)).Split(new[] { ' ' }, 3);
        int code = int.Parse(status[1]);
        var fields = new List<KeyValuePair<string, string>>();
        for (string line; (line = await r.LineAsync().ConfigureAwait(false)).Length > 0;)
        {
            int colon = line.IndexOf(':');
            if (colon > 0) fields.Add(new(line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        string? Field(string name) => fields.FirstOrDefault(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        // The full body is buffered before the response is returned, so even a caller asking only
        // for headers waits for the end of the body, unlike the .NET handler, which can hand the
        // body back as a stream.
        var body = new IO.MemoryStream();
        if (request.Method == HttpMethod.Head || code < 200 || code == 204 || code == 304) { }
        else if (Field("Transfer-Encoding")?.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Chunk sizes are hex and may carry ";extensions"; a zero chunk, then trailers, end the body.
            for (long size; (size = Convert.ToInt64((await r.LineAsync().ConfigureAwait(false)).Split(';')[0].Trim(), 16)) > 0;)
            {
                await r.CopyAsync(body, size).ConfigureAwait(false);
                await r.LineAsync().ConfigureAwait(false);
            }
            while ((await r.LineAsync().ConfigureAwait(false)).Length > 0) { }
        }
        else await r.CopyAsync(body, Field("Content-Length") is { } length ? long.Parse(length) : -1).ConfigureAwait(false);

        var response = new HttpResponseMessage((HttpStatusCode)code)
        {
            ReasonPhrase = status.Length > 2 ? status[2] : "",
            RequestMessage = request,
            Content = new ByteArrayContent(body.ToArray())
        };
        foreach (var f in fields.Where(f => !f.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)))
            if (!response.Headers.TryAddWithoutValidation(f.Key, f.Value))
                response.Content.Headers.TryAddWithoutValidation(f.Key, f.Value);
        return response;
    }

    // Buffered reads of lines and of counted bodies (count -1: to the end of the stream).
    private sealed class Reader(IO.Stream stream, CancellationToken ct)
    {
        private readonly byte[] _buf = new byte[8192];
        private int _pos, _len;

        private async Task<bool> FillAsync()
        {
            _pos = 0;
            _len = await stream.ReadAsync(_buf, 0, _buf.Length, ct).ConfigureAwait(false);
            return _len > 0;
        }

        public async Task<string> LineAsync()
        {
            var sb = new StringBuilder();
            while (true)
            {
                if (_pos == _len && !await FillAsync().ConfigureAwait(false)) throw new IO.IOException("The response ended early.");
                char c = (char)_buf[_pos++];
                if (c == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append(c);
            }
        }

        public async Task CopyAsync(IO.Stream dst, long count)
        {
            while (count != 0)
            {
                if (_pos == _len && !await FillAsync().ConfigureAwait(false))
                    if (count < 0) return; else throw new IO.IOException("The response ended early.");
                int n = count < 0 ? _len - _pos : (int)Math.Min(_len - _pos, count);
                dst.Write(_buf, _pos, n);
                _pos += n;
                if (count > 0) count -= n;
            }
        }
    }
}
