// Stand-in for System.Net.Http.SocketsHttpHandler (.NET 5+, not on net48). Work in progress.
using System.Net;

namespace System.Net.Http;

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
    public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public bool UseProxy { get; set; } = true;
    public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<IO.Stream>>? ConnectCallback { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
