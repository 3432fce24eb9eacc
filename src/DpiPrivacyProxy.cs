/*
 * Runs a local loopback HTTP proxy that resolves upstream host names over DNS-over-HTTPS rather
 * than the system resolver and, for CONNECT tunnels, can re-frame the browser's first TLS
 * ClientHello into two smaller TLS records. Start binds a free loopback port and launches an
 * accept loop, and each connection is parsed by HandleClientAsync. That method opens an upstream
 * socket through ConnectUpstreamAsync (DoH first, then the OS resolver) and relays bytes both ways
 * until either side ends. Resolved A records live in a shared, TTL-clamped cache that Configure
 * clears when the DNS provider changes. Settings are read per connection, so Configure affects
 * later tunnels without a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MythrilBrowser
{
    internal sealed class DpiPrivacyProxy : IDisposable
    {
        /// <summary>
        /// Maps a provider name, matched case-insensitively, to its DoH URL and a fixed IP. The
        /// handler's ConnectCallback uses that IP to reach the URL's host without system DNS. The
        /// cloudflare, google and quad9 entries also serve as fallbacks in ResolveViaDohAsync.
        /// </summary>
        private static readonly Dictionary<string, (string Url, string Ip)> Providers = new(StringComparer.OrdinalIgnoreCase)
        {
            ["cloudflare"] = ("https://cloudflare-dns.com/dns-query", "1.1.1.1"),
            ["quad9"] = ("https://dns.quad9.net/dns-query", "9.9.9.9"),
            ["google"] = ("https://dns.google/dns-query", "8.8.8.8"),
            ["adguard"] = ("https://dns.adguard-dns.com/dns-query", "94.140.14.14")
        };

        /// <summary>
        /// Keyed by the trimmed, lower-cased host name. ResolveViaDohAsync keeps it near 512
        /// entries by evicting.
        /// </summary>
        private readonly ConcurrentDictionary<string, DnsCacheEntry> _dnsCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _dohClient;
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Volatile so IsRunning on another thread sees the disposal set by Dispose.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// The three counters are changed only through Interlocked and read with Interlocked.Read,
        /// so 64-bit reads are not torn.
        /// </summary>
        private long _dohQueries;
        private long _cacheHits;
        private long _tlsSplits;

        public int Port { get; private set; }
        /// <summary>
        /// Stop nulls the listener and zeroes Port, so this turns false after Stop as well as after
        /// Dispose.
        /// </summary>
        public bool IsRunning => _listener != null && Port > 0 && !_disposed;
        public long DohQueries => Interlocked.Read(ref _dohQueries);
        public long CacheHits => Interlocked.Read(ref _cacheHits);
        public long TlsSplits => Interlocked.Read(ref _tlsSplits);
        public int CachedHosts => _dnsCache.Count;

        public string Provider { get; private set; } = "cloudflare";
        public string CustomDohUrl { get; private set; } = "";
        public bool SplitTlsClientHello { get; private set; } = true;
        /// <summary>
        /// Configure clamps this to 2..40.
        /// </summary>
        public int SplitChunkBytes { get; private set; } = 2;

        public DpiPrivacyProxy()
        {
            // UseProxy is false so DoH requests ignore any configured system proxy. Pooled
            // connections are recycled every five minutes.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(6),
                UseProxy = false,
                // Important: if DoH connects by DNS name, .NET would resolve that name via the
                // normal system resolver and defeat the whole purpose. Keep a tiny bootstrap map
                // for well-known DoH/IP hosts and connect by IP for those names.
                ConnectCallback = async (ctx, ct) =>
                {
                    string requested = ctx.DnsEndPoint.Host;
                    IPAddress? bootstrap = null;
                    foreach (var provider in Providers.Values)
                    {
                        if (Uri.TryCreate(provider.Url, UriKind.Absolute, out var uri) &&
                            uri.Host.Equals(requested, StringComparison.OrdinalIgnoreCase) &&
                            IPAddress.TryParse(provider.Ip, out var providerIp))
                        {
                            bootstrap = providerIp;
                            break;
                        }
                    }

                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        if (bootstrap != null)
                            await socket.ConnectAsync(bootstrap, ctx.DnsEndPoint.Port, ct);
                        else
                            await socket.ConnectAsync(ctx.DnsEndPoint, ct);
                        // The stream owns the socket, so disposing the stream closes it. If the
                        // connect fails, the catch disposes the socket instead.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
            };
            // Each DoH request is capped at 8 seconds. Up to four endpoints are tried in turn, so
            // one resolution can take several times that.
            _dohClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        }

        public void Configure(string? provider, string? customDohUrl, bool splitTls, int chunkBytes)
        {
            // A null or blank provider becomes "cloudflare". An unknown name is stored as given,
            // and GetActiveDohTemplate then falls back to the cloudflare URL.
            string cleanProvider = string.IsNullOrWhiteSpace(provider) ? "cloudflare" : provider!.Trim().ToLowerInvariant();
            string cleanCustom = (customDohUrl ?? "").Trim();
            // The cache is cleared only when provider or custom URL actually changes, so toggling
            // splitting or chunk size keeps cached answers.
            if (!string.Equals(Provider, cleanProvider, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(CustomDohUrl, cleanCustom, StringComparison.OrdinalIgnoreCase))
            {
                _dnsCache.Clear();
            }

            Provider = cleanProvider;
            CustomDohUrl = cleanCustom;
            SplitTlsClientHello = splitTls;
            // For example, 1 becomes 2 and 100 becomes 40.
            SplitChunkBytes = Math.Clamp(chunkBytes, 2, 40);
        }

        public string GetActiveDohTemplate()
        {
            // A custom URL is used only when it parses as an absolute https URI. Otherwise
            // "custom" is not a Providers key, and the cloudflare URL is returned.
            if (Provider == "custom" && Uri.TryCreate(CustomDohUrl, UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttps)
                return CustomDohUrl;

            return Providers.TryGetValue(Provider, out var selected)
                ? selected.Url
                : Providers["cloudflare"].Url;
        }

        public int Start()
        {
            // Calling Start while running returns the existing port rather than opening a second
            // listener.
            if (IsRunning)
                return Port;

            // Port 0 lets the OS choose a free loopback port, which is read back from
            // LocalEndpoint. The accept loop is not awaited.
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync(_listener, _cts.Token);
            return Port;
        }

        public void Stop()
        {
            // Cancelling ends the accept loop and the relays linked to this token. Stopping the
            // listener also makes a pending accept throw.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            Port = 0;
        }

        public async Task<(bool Ok, string Ip, long Ms, string Endpoint)> TestDohAsync(string testHost = "cloudflare.com")
        {
            string endpoint = GetActiveDohTemplate();
            var sw = Stopwatch.StartNew();
            try
            {
                // The cache is bypassed and only the active endpoint is queried, so the result
                // reflects the chosen provider alone. A successful answer is still written to the
                // cache, and the query counter still grows.
                var ip = await ResolveViaDohAsync(testHost, bypassCache: true, CancellationToken.None, activeOnly: true);
                sw.Stop();
                return ip != null ? (true, ip.ToString(), sw.ElapsedMilliseconds, endpoint) : (false, "", sw.ElapsedMilliseconds, endpoint);
            }
            catch
            {
                sw.Stop();
                return (false, "", sw.ElapsedMilliseconds, endpoint);
            }
        }

        /// <summary>
        /// Any accept failure, including cancellation or a stopped listener, ends the loop. Each
        /// client runs on the thread pool so a slow one does not hold up accepting.
        /// </summary>
        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(ct); }
                catch { break; }

                client.NoDelay = true;
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                try
                {
                    using var clientStream = client.GetStream();
                    // Reads up to 16 KB until the blank line that ends the request head is found.
                    // If the peer closes first or the buffer fills without it, the connection is
                    // dropped with no reply.
                    var headerBuf = new byte[16 * 1024];
                    int read = 0;
                    int headerEnd = -1;
                    while (read < headerBuf.Length)
                    {
                        int n = await clientStream.ReadAsync(headerBuf.AsMemory(read, headerBuf.Length - read), ct);
                        if (n <= 0) return;
                        read += n;
                        // Rescans everything read so far, so a CRLFCRLF split across two reads is
                        // still found.
                        headerEnd = FindHeaderEnd(headerBuf, read);
                        if (headerEnd >= 0) break;
                    }
                    if (headerEnd < 0) return;

                    string requestHead = Encoding.ASCII.GetString(headerBuf, 0, headerEnd);
                    string[] lines = requestHead.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 0) return;
                    // For example, "CONNECT example.com:443 HTTP/1.1" yields method, target and
                    // version. Lines with fewer than three tokens are dropped.
                    string[] requestLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (requestLine.Length < 3) return;

                    string method = requestLine[0].ToUpperInvariant();
                    string target = requestLine[1];
                    string version = requestLine[2];

                    if (method == "CONNECT")
                    {
                        ParseHostPort(target, 443, out string host, out int port);
                        if (string.IsNullOrWhiteSpace(host)) return;

                        // The upstream connection is made before replying, so a failed resolve or
                        // connect returns 502 instead of 200.
                        using var upstream = await ConnectUpstreamAsync(host, port, ct);
                        if (upstream == null)
                        {
                            var bad = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                            await clientStream.WriteAsync(bad, ct);
                            return;
                        }

                        var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                        await clientStream.WriteAsync(ok, ct);
                        await clientStream.FlushAsync(ct);

                        using var upstreamStream = upstream.GetStream();
                        if (SplitTlsClientHello)
                        {
                            // Split the first TLS ClientHello if we can see it. Most browsers/Chromium
                            // send it immediately after CONNECT; if we cannot parse it, just forward normally.
                            var firstBuf = new byte[16 * 1024];
                            // Only this single read is examined. If the ClientHello arrives across
                            // several reads, the full-record check fails and the bytes are
                            // forwarded unchanged.
                            int n = await clientStream.ReadAsync(firstBuf, ct);
                            if (n <= 0) return;
                            await WritePossiblySplitClientHelloAsync(upstreamStream, firstBuf, n, ct);
                        }

                        // When either direction finishes, cancelling the linked token stops the
                        // other. The using declarations then close both sockets.
                        using var linkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var up = RelayAsync(clientStream, upstreamStream, linkCts.Token);
                        var down = RelayAsync(upstreamStream, clientStream, linkCts.Token);
                        await Task.WhenAny(up, down);
                        linkCts.Cancel();
                        return;
                    }

                    // Plain HTTP proxy support. HTTPS is handled by CONNECT tunnels.
                    if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)) return;
                    using var upstreamHttp = await ConnectUpstreamAsync(uri.Host, uri.Port, ct);
                    if (upstreamHttp == null)
                    {
                        var bad = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                        await clientStream.WriteAsync(bad, ct);
                        return;
                    }

                    using var httpStream = upstreamHttp.GetStream();
                    var sb = new StringBuilder();
                    sb.Append(method).Append(' ').Append(uri.PathAndQuery).Append(' ').Append(version).Append("\r\n");
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)) continue;
                        sb.Append(lines[i]).Append("\r\n");
                    }
                    sb.Append("Connection: close\r\n\r\n");

                    var forwardHead = Encoding.ASCII.GetBytes(sb.ToString());
                    await httpStream.WriteAsync(forwardHead, ct);

                    // headerEnd points at the CR of CRLFCRLF, so +4 skips it. Bytes read past it
                    // are the start of the body. With headerEnd 100 and read 150, bytes 104..149
                    // (46 bytes) are forwarded after the new head.
                    int leftoverStart = headerEnd + 4;
                    if (read > leftoverStart)
                        await httpStream.WriteAsync(headerBuf.AsMemory(leftoverStart, read - leftoverStart), ct);

                    await httpStream.FlushAsync(ct);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var toServer = RelayAsync(clientStream, httpStream, linked.Token);
                    var toClient = RelayAsync(httpStream, clientStream, linked.Token);
                    await Task.WhenAny(toServer, toClient);
                    linked.Cancel();
                }
                catch
                {
                    // A failed browser connection should never crash the proxy or the browser window.
                }
            }
        }

        /// <summary>
        /// The checks require a handshake record (type 22), version major byte 3 and handshake type
        /// 1 at offset 5. The 16-bit record length comes from bytes 3 and 4.
        /// </summary>
        private async Task WritePossiblySplitClientHelloAsync(NetworkStream upstream, byte[] buf, int len, CancellationToken ct)
        {
            // TLSRecord: type 22, version 3.x, length(2), handshake type 1 = ClientHello.
            if (len >= 12 && buf[0] == 22 && buf[1] == 3 && buf[5] == 1)
            {
                int recordLen = (buf[3] << 8) | buf[4];
                // Splitting happens only when the whole record is in the buffer and is longer than
                // the chunk size.
                if (recordLen > SplitChunkBytes && 5 + recordLen <= len)
                {
                    // With recordLen 512 and SplitChunkBytes 2, the first record is a 5-byte
                    // header plus 2 payload bytes. The second is a 5-byte header plus 510 bytes.
                    // Both reuse the original version bytes 1 and 2.
                    int first = Math.Min(SplitChunkBytes, recordLen - 1);
                    int second = recordLen - first;
                    byte[] rec1 = new byte[5 + first];
                    rec1[0] = 22; rec1[1] = buf[1]; rec1[2] = buf[2]; rec1[3] = (byte)(first >> 8); rec1[4] = (byte)first;
                    Buffer.BlockCopy(buf, 5, rec1, 5, first);

                    byte[] rec2 = new byte[5 + second];
                    rec2[0] = 22; rec2[1] = buf[1]; rec2[2] = buf[2]; rec2[3] = (byte)(second >> 8); rec2[4] = (byte)second;
                    Buffer.BlockCopy(buf, 5 + first, rec2, 5, second);

                    await upstream.WriteAsync(rec1, ct);
                    // Flushing between the two writes pushes the first small record out on its
                    // own. This works together with NoDelay on the upstream socket.
                    await upstream.FlushAsync(ct);
                    await upstream.WriteAsync(rec2, ct);
                    Interlocked.Increment(ref _tlsSplits);

                    // Any bytes after the first record in the same read are forwarded as they are.
                    int remaining = len - (5 + recordLen);
                    if (remaining > 0)
                        await upstream.WriteAsync(buf.AsMemory(5 + recordLen, remaining), ct);
                    await upstream.FlushAsync(ct);
                    return;
                }
            }

            // Anything that is not a complete ClientHello record is passed through untouched.
            await upstream.WriteAsync(buf.AsMemory(0, len), ct);
            await upstream.FlushAsync(ct);
        }

        /// <summary>
        /// Returns a connected TcpClient that the caller disposes, or null after any resolve or
        /// connect failure. The caller answers null with 502 or drops the tunnel.
        /// </summary>
        private async Task<TcpClient?> ConnectUpstreamAsync(string host, int port, CancellationToken ct)
        {
            // A literal IP skips resolution. DoH queries ask only for A records, so a host with
            // only IPv6 addresses resolves only through the OS fallback below.
            IPAddress? ip = IPAddress.TryParse(host, out var literal) ? literal : await ResolveViaDohAsync(host, false, ct);
            if (ip == null)
            {
                // Last-resort OS resolver fallback for captive portals/private setups
                // where bootstrap DoH endpoint IPs are unreachable.
                try
                {
                    var addrs = await Dns.GetHostAddressesAsync(host, ct);
                    // Prefers an IPv4 address and otherwise takes the first one returned.
                    ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
                }
                catch { }
            }
            if (ip == null) return null;

            var tcp = new TcpClient(ip.AddressFamily) { NoDelay = true };
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The connect gets 10 seconds and also stops early if the caller's token is
                // cancelled.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
                await tcp.ConnectAsync(ip, port, timeoutCts.Token);
                return tcp;
            }
            catch
            {
                tcp.Dispose();
                return null;
            }
        }

        private async Task<IPAddress?> ResolveViaDohAsync(string host, bool bypassCache, CancellationToken ct, bool activeOnly = false)
        {
            string key = host.Trim().ToLowerInvariant();
            // Expired entries are not removed here. They are overwritten by the next successful
            // lookup or cleared by eviction.
            if (!bypassCache && _dnsCache.TryGetValue(key, out var cached) && cached.ExpiresUtc > DateTime.UtcNow)
            {
                Interlocked.Increment(ref _cacheHits);
                return cached.Address;
            }

            // Counted once per resolution attempt, however many endpoints are tried.
            Interlocked.Increment(ref _dohQueries);
            byte[] query = BuildDnsAQuery(key);
            // The active endpoint is tried first, then (unless activeOnly) the listed fallbacks
            // without duplicates. Any failure, non-success status, or unparsable answer moves on
            // to the next.
            var endpoints = new List<string> { GetActiveDohTemplate() };
            // With quad9 active the order is quad9, cloudflare, google. With cloudflare active it
            // is cloudflare, google, quad9. With activeOnly only the active endpoint is tried.
            foreach (var id in activeOnly ? new string[0] : new[] { "cloudflare", "google", "quad9" })
            {
                string url = Providers[id].Url;
                if (!endpoints.Contains(url, StringComparer.OrdinalIgnoreCase)) endpoints.Add(url);
            }

            foreach (var endpoint in endpoints)
            {
                try
                {
                    // The query is sent as a wire-format DNS message in a POST body, with DNS
                    // message media types for both Accept and Content-Type.
                    using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/dns-message"));
                    req.Content = new ByteArrayContent(query);
                    req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/dns-message");
                    using var resp = await _dohClient.SendAsync(req, ct);
                    if (!resp.IsSuccessStatusCode) continue;

                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                    if (TryParseDnsAResponse(bytes, out var ip, out int ttlSeconds))
                    {
                        // A TTL of 5 seconds is cached for 30 seconds and one of 86400 for 1800. A
                        // TTL with its top bit set reads as negative and also becomes 30.
                        int ttl = Math.Clamp(ttlSeconds, 30, 1800);
                        // At 512 entries, expired ones are removed first. If the cache is still
                        // full, the first 128 keys in enumeration order are dropped, and that
                        // order does not follow age.
                        if (_dnsCache.Count >= 512)
                        {
                            var cutoff = DateTime.UtcNow;
                            foreach (var kv in _dnsCache)
                            {
                                if (kv.Value.ExpiresUtc <= cutoff) _dnsCache.TryRemove(kv.Key, out _);
                            }
                            if (_dnsCache.Count >= 512)
                                foreach (var evictKey in _dnsCache.Keys.Take(128))
                                    _dnsCache.TryRemove(evictKey, out _);
                        }
                        _dnsCache[key] = new DnsCacheEntry(ip!, DateTime.UtcNow.AddSeconds(ttl));
                        return ip;
                    }
                }
                catch { }
            }
            return null;
        }

        private static byte[] BuildDnsAQuery(string host)
        {
            var q = new List<byte>(64);
            q.Add(0x12); q.Add(0x34); // query id
            q.Add(0x01); q.Add(0x00); // recursion desired
            q.Add(0x00); q.Add(0x01); // one question
            // Answer, authority and additional counts are zero.
            q.Add(0); q.Add(0); q.Add(0); q.Add(0); q.Add(0); q.Add(0);
            foreach (var label in host.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                q.Add((byte)Math.Min(63, bytes.Length));
                q.AddRange(bytes.Take(63));
            }
            q.Add(0);
            q.Add(0); q.Add(1); // A
            q.Add(0); q.Add(1); // IN
            return q.ToArray();
        }

        /// <summary>
        /// Skips every question entry (name plus 4 bytes), then walks the answers. CNAME and other
        /// records are passed over by their data length. The first IN A record with 4 data bytes is
        /// returned. The response code is not read, and ttl stays 300 when nothing matches.
        /// </summary>
        private static bool TryParseDnsAResponse(byte[] msg, out IPAddress? ip, out int ttl)
        {
            ip = null; ttl = 300;
            if (msg.Length < 12) return false;
            int qd = (msg[4] << 8) | msg[5];
            int an = (msg[6] << 8) | msg[7];
            int pos = 12;
            for (int i = 0; i < qd; i++)
            {
                pos = SkipDnsName(msg, pos);
                if (pos < 0 || pos + 4 > msg.Length) return false;
                pos += 4;
            }
            for (int i = 0; i < an; i++)
            {
                pos = SkipDnsName(msg, pos);
                if (pos < 0 || pos + 10 > msg.Length) return false;
                int type = (msg[pos] << 8) | msg[pos + 1];
                int cls = (msg[pos + 2] << 8) | msg[pos + 3];
                int recordTtl = (msg[pos + 4] << 24) | (msg[pos + 5] << 16) | (msg[pos + 6] << 8) | msg[pos + 7];
                int rdLen = (msg[pos + 8] << 8) | msg[pos + 9];
                pos += 10;
                if (pos + rdLen > msg.Length) return false;
                if (type == 1 && cls == 1 && rdLen == 4)
                {
                    ip = new IPAddress(new ReadOnlySpan<byte>(msg, pos, 4).ToArray());
                    ttl = recordTtl;
                    return true;
                }
                pos += rdLen;
            }
            return false;
        }

        /// <summary>
        /// Returns the offset just past a name: after its zero terminator, or 2 bytes past a
        /// compression pointer (top two bits set). It returns -1 when the name runs off the end or
        /// exceeds 64 labels.
        /// </summary>
        private static int SkipDnsName(byte[] msg, int pos)
        {
            int safety = 0;
            while (pos < msg.Length && safety++ < 64)
            {
                byte len = msg[pos];
                if (len == 0) return pos + 1;
                if ((len & 0xC0) == 0xC0) return pos + 2;
                pos += 1 + len;
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF, or -1. With fewer than 4 bytes the loop
        /// never runs.
        /// </summary>
        private static int FindHeaderEnd(byte[] buf, int len)
        {
            for (int i = 0; i <= len - 4; i++)
                if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10) return i;
            return -1;
        }

        /// <summary>
        /// "[::1]:8443" gives host "::1" and port 8443, and "[::1]" keeps the default port.
        /// "example.com:443" is split at the last colon. A colon at index 0 or a non-numeric suffix
        /// leaves the whole string as the host.
        /// </summary>
        private static void ParseHostPort(string target, int defaultPort, out string host, out int port)
        {
            host = target.Trim(); port = defaultPort;
            if (host.StartsWith('['))
            {
                int end = host.IndexOf(']');
                if (end > 0)
                {
                    string h = host[1..end];
                    if (end + 2 < host.Length && host[end + 1] == ':' && int.TryParse(host[(end + 2)..], out int p)) port = p;
                    host = h;
                }
                return;
            }

            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host[(colon + 1)..], out int p2))
            {
                port = p2;
                host = host[..colon];
            }
        }

        private static async Task RelayAsync(Stream src, Stream dst, CancellationToken ct)
        {
            // Copies until end of stream, error or cancellation. Exceptions are swallowed so the
            // caller's WhenAny sees completion either way.
            try { await src.CopyToAsync(dst, 32 * 1024, ct); } catch { }
        }

        public void Dispose()
        {
            // The flag is set before Stop so IsRunning reads false immediately. Disposing the
            // HttpClient also disposes the handler passed to it.
            _disposed = true;
            Stop();
            _dohClient.Dispose();
        }

        /// <summary>
        /// A cached address and the UTC time after which it is ignored.
        /// </summary>
        private readonly record struct DnsCacheEntry(IPAddress Address, DateTime ExpiresUtc);
    }
}
