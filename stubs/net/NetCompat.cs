// Stand-in for .NET 5+ networking overloads that net48 lacks (TcpListener.AcceptTcpClientAsync(ct),
// Dns.GetHostAddressesAsync(host, ct), Socket.ConnectAsync(address, port, ct)); they hand on to the net48 calls.
using System.Net;
using System.Net.Sockets;

namespace MythrilBrowser;

/// <summary>
/// Adds token-taking overloads over older calls; unlike .NET, cancelling an accept stops the whole
/// listener, and the DNS lookup checks the token only before starting.
/// </summary>
internal static class NetCompat
{
    extension(TcpListener listener)
    {
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct)
        {
            using (ct.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
            }
        }
    }

    extension(Socket socket)
    {
        public Task ConnectAsync(IPAddress address, int port, CancellationToken ct) => socket.ConnectAsync(new IPEndPoint(address, port), ct).AsTask();
    }

    extension(Dns)
    {
        public static async Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
        }
    }
}
