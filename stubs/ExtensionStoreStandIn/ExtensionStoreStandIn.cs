// Stand-in for the Chrome Web Store's update service (the CRX download) that
// src/BrowserForm.Extensions.cs calls. Not a store: it listens on 127.0.0.1 only and serves the
// extension folders it is given (each with a manifest.json). A folder's id is 32 letters a-p made
// from the SHA-256 of the folder name.
//   GET /crx?...&x=id%3D<id>%26uc            -> a CRX3 file built on the fly: "Cr24", version 3, header
//                                               size, a header holding the id bytes (no signature), a zip of the folder
// Run: mono ExtensionStoreStandIn.exe --port 8765 FOLDER...
// and point the program at it with MYTHRIL_STORE_UPDATE_URL=http://127.0.0.1:8765/crx.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MythrilBrowser.Stubs;

public sealed class ExtensionStoreStandIn : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly Dictionary<string, string> _folders = new();

    public int Port { get; }

    /// <summary>Port 0 picks a free port.</summary>
    public ExtensionStoreStandIn(int port, IEnumerable<string> folders)
    {
        foreach (var folder in folders) _folders[IdFor(folder)] = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = Task.Run(LoopAsync);
    }

    public static void Main(string[] args)
    {
        int i = Array.IndexOf(args, "--port");
        int port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8765;
        var folders = args.Where((_, n) => i < 0 || (n != i && n != i + 1)).ToList();
        using var server = new ExtensionStoreStandIn(port, folders);
        foreach (var folder in folders) Console.WriteLine($"{IdFor(folder)} {folder}");
        Console.WriteLine($"Extension store stand-in on http://127.0.0.1:{server.Port}/crx");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        try { _http.Close(); } catch { /*ignored*/ }
    }

    /// <summary>The id of a folder: the first 16 bytes of SHA-256(folder name), each nibble a letter a-p.</summary>
    public static string IdFor(string folder) =>
        new(IdBytes(folder).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());

    private static byte[] IdBytes(string folder)
    {
        using var sha = SHA256.Create();
        var name = Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
        return sha.ComputeHash(Encoding.UTF8.GetBytes(name)).Take(16).ToArray();
    }

    private async Task LoopAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            (int status, string type, byte[] body) reply;
            try { reply = Handle(ctx.Request); }
            catch (Exception ex) { reply = (500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            try
            {
                ctx.Response.StatusCode = reply.status;
                ctx.Response.ContentType = reply.type;
                ctx.Response.ContentLength64 = reply.body.Length;
                ctx.Response.OutputStream.Write(reply.body, 0, reply.body.Length);
                ctx.Response.Close();
            }
            catch { /*ignored*/ }
        }
    }

    private (int, string, byte[]) Handle(HttpListenerRequest req)
    {
        // x is "id=<id>&uc" once decoded.
        var id = (req.QueryString["x"] ?? "").Split('&')[0].Replace("id=", "");
        if (req.Url.AbsolutePath == "/crx" && _folders.TryGetValue(id, out var folder))
            return (200, "application/x-chrome-extension", BuildCrx(folder));
        return (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
    }

    private static byte[] BuildCrx(string folder)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                using var entry = archive.CreateEntry(file.Substring(folder.Length + 1).Replace('\\', '/')).Open();
                var bytes = File.ReadAllBytes(file);
                entry.Write(bytes, 0, bytes.Length);
            }
        // CrxFileHeader { signed_header_data (field 10000) = SignedData { crx_id (field 1) = 16 bytes } }
        var header = new byte[] { 0x82, 0xF1, 0x04, 18, 0x0A, 16 }.Concat(IdBytes(folder)).ToArray();
        var crx = new MemoryStream();
        crx.Write(Encoding.ASCII.GetBytes("Cr24"), 0, 4);
        crx.Write(BitConverter.GetBytes(3), 0, 4);
        crx.Write(BitConverter.GetBytes(header.Length), 0, 4);
        crx.Write(header, 0, header.Length);
        zip.WriteTo(crx);
        return crx.ToArray();
    }
}
