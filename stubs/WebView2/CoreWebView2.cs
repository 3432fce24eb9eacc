// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core), a renderer: it renders nothing and runs
// no script. It keeps Source and a back/forward list, raises the navigation events, records the
// scripts it is given and what the host posts, and offers the page's side (methods named Page*) so
// runs and tests can play the page: a web message, a resource request, a download, a new window.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public string? AdditionalBrowserArguments { get; set; }
    public bool AreBrowserExtensionsEnabled { get; set; }
}

public class CoreWebView2Environment
{
    public string? BrowserExecutableFolder { get; private set; }
    public string? UserDataFolder { get; private set; }
    public CoreWebView2EnvironmentOptions? Options { get; private set; }
    internal readonly CoreWebView2Profile Profile = new();

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment
        {
            BrowserExecutableFolder = browserExecutableFolder, UserDataFolder = userDataFolder, Options = options
        });
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = new CoreWebView2HttpResponseHeaders(headers) };
}

[Flags]
public enum CoreWebView2BrowsingDataKinds
{
    FileSystems = 1, IndexedDb = 2, LocalStorage = 4, WebSql = 8, CacheStorage = 16, AllDomStorage = 32,
    Cookies = 64, AllSite = 128, DiskCache = 256, DownloadHistory = 512, GeneralAutofill = 1024,
    PasswordAutosave = 2048, BrowsingHistory = 4096, Settings = 8192, AllProfile = 16384, ServiceWorkers = 32768
}

public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
public enum CoreWebView2DownloadInterruptReason { None, UserCanceled }
public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
}

public class CoreWebView2Profile
{
    public string DefaultDownloadFolderPath { get; set; } = "";
    /// <summary>Test side: the kinds the last ClearBrowsingDataAsync asked for.</summary>
    public CoreWebView2BrowsingDataKinds? LastCleared { get; private set; }
    internal readonly List<CoreWebView2BrowserExtension> Extensions = new();

    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) { LastCleared = kinds; return Task.CompletedTask; }

    public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
    {
        var name = Path.GetFileName(extensionFolderPath.TrimEnd('/', '\\'));
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(extensionFolderPath, "manifest.json")));
            if (doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString()!;
        }
        catch { }
        var ext = new CoreWebView2BrowserExtension(this, Guid.NewGuid().ToString("N"), name, extensionFolderPath);
        Extensions.Add(ext);
        return Task.FromResult(ext);
    }

    public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        => Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(Extensions.ToList());
}

public class CoreWebView2BrowserExtension
{
    private readonly CoreWebView2Profile _profile;
    internal CoreWebView2BrowserExtension(CoreWebView2Profile profile, string id, string name, string folder)
    { _profile = profile; Id = id; Name = name; Folder = folder; }
    public string Id { get; }
    public string Name { get; }
    /// <summary>Test side: the folder it was added from.</summary>
    public string Folder { get; }
    public bool IsEnabled { get; private set; } = true;
    public Task EnableAsync(bool isEnabled) { IsEnabled = isEnabled; return Task.CompletedTask; }
    public Task RemoveAsync() { _profile.Extensions.Remove(this); return Task.CompletedTask; }
}

public class CoreWebView2Deferral
{
    private readonly Action _complete;
    internal CoreWebView2Deferral(Action complete) => _complete = complete;
    public void Complete() => _complete();
}

public class CoreWebView2HttpRequestHeaders
{
    private readonly List<KeyValuePair<string, string>> _items = new();
    internal CoreWebView2HttpRequestHeaders(string? text)
    {
        foreach (var line in (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var i = line.IndexOf(':');
            if (i > 0) _items.Add(new(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim()));
        }
    }
    public bool Contains(string name) => _items.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
    public string GetHeader(string name)
        => Contains(name) ? _items.First(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
                          : throw new ArgumentException("Header not found: " + name);
}

public class CoreWebView2HttpResponseHeaders : CoreWebView2HttpRequestHeaders
{
    internal CoreWebView2HttpResponseHeaders(string? text) : base(text) { }
}

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; } = "";
    public string Method { get; internal set; } = "GET";
    public CoreWebView2HttpRequestHeaders Headers { get; internal set; } = new("");
}

public class CoreWebView2WebResourceResponse
{
    public Stream Content { get; internal set; } = Stream.Null;
    public int StatusCode { get; internal set; }
    public string ReasonPhrase { get; internal set; } = "";
    public CoreWebView2HttpResponseHeaders Headers { get; internal set; } = new("");
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal TaskCompletionSource<bool>? Deferred;
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2Deferral GetDeferral()
    {
        var tcs = Deferred = new TaskCompletionSource<bool>();
        return new CoreWebView2Deferral(() => tcs.TrySetResult(true));
    }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "null";
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public ulong NavigationId { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public ulong NavigationId { get; internal set; }
    public bool IsSuccess { get; internal set; } = true;
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    public bool IsNewDocument { get; internal set; } = true;
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; } = true;
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; internal set; } = null!;
    public string ResultFilePath { get; set; } = "";
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadOperation
{
    public string Uri { get; internal set; } = "";
    public string ResultFilePath { get; internal set; } = "";
    public long BytesReceived { get; private set; }
    public ulong? TotalBytesToReceive { get; internal set; }
    public CoreWebView2DownloadState State { get; private set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
    public event EventHandler<object>? BytesReceivedChanged;
    public event EventHandler<object>? StateChanged;

    public void Cancel() => PageFinish(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.UserCanceled);

    /// <summary>Page side: bytes arrive (raises BytesReceivedChanged).</summary>
    public void PageProgress(long bytesReceived) { BytesReceived = bytesReceived; BytesReceivedChanged?.Invoke(this, null!); }

    /// <summary>Page side: the download ends (Completed sets BytesReceived to the total; raises StateChanged).</summary>
    public void PageFinish(CoreWebView2DownloadState state = CoreWebView2DownloadState.Completed,
        CoreWebView2DownloadInterruptReason reason = CoreWebView2DownloadInterruptReason.None)
    {
        if (State != CoreWebView2DownloadState.InProgress) return;
        if (state == CoreWebView2DownloadState.Completed && TotalBytesToReceive is { } t) BytesReceived = (long)t;
        State = state;
        InterruptReason = reason;
        StateChanged?.Invoke(this, null!);
    }
}

public class CoreWebView2PrintSettings
{
}

public class CoreWebView2
{
    private readonly WinForms.WebView2 _view;
    private readonly List<string> _history = new();
    private int _index = -1;
    private ulong _navId;

    internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment env) { _view = view; Environment = env; }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile => Environment.Profile;
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;
    public bool IsMuted { get; set; }
    public bool IsDocumentPlayingAudio { get; private set; }
    public bool IsSuspended { get; private set; }
    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

    /// <summary>Test side: every script given to ExecuteScriptAsync, in order.</summary>
    public readonly ConcurrentQueue<string> Scripts = new();
    /// <summary>Test side: scripts added with AddScriptToExecuteOnDocumentCreatedAsync.</summary>
    public readonly ConcurrentQueue<string> DocumentScripts = new();
    /// <summary>Test side: every JSON the host posted with PostWebMessageAsJson, in order.</summary>
    public readonly ConcurrentQueue<string> Posted = new();
    /// <summary>Test side: calls with no other visible effect ("Reload", "Stop", "OpenDevToolsWindow",
    /// "ShowPrintUI", "Page.reload {json}" for a DevTools method).</summary>
    public readonly ConcurrentQueue<string> Calls = new();
    /// <summary>Test side: host name to folder mappings.</summary>
    public readonly ConcurrentDictionary<string, string> VirtualHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Test side: answers ExecuteScriptAsync (JSON text); null or no handler answers "null".</summary>
    public Func<string, string?>? ScriptHandler { get; set; }
    private readonly List<(Regex Pattern, CoreWebView2WebResourceContext Context)> _filters = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<object>? IsDocumentPlayingAudioChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

    public void Navigate(string uri) => Go(uri, -1);
    public void NavigateToString(string htmlContent) => Go("about:blank", -1);
    public void GoBack() { if (CanGoBack) Go(_history[_index - 1], _index - 1); }
    public void GoForward() { if (CanGoForward) Go(_history[_index + 1], _index + 1); }
    public void Reload() { Calls.Enqueue("Reload"); Go(Source, _index); }
    public void Stop() => Calls.Enqueue("Stop");
    public void OpenDevToolsWindow() => Calls.Enqueue("OpenDevToolsWindow");
    public void ShowPrintUI() => Calls.Enqueue("ShowPrintUI");

    // target -1 pushes a new entry (dropping the forward list); otherwise it moves to that entry.
    private void Go(string uri, int target)
    {
        var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++_navId, IsUserInitiated = true };
        NavigationStarting?.Invoke(this, start);
        if (start.Cancel) return;
        if (target < 0)
        {
            if (_index < _history.Count - 1) _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(uri);
            target = _history.Count - 1;
        }
        _index = target;
        var changed = Source != uri;
        Source = uri;
        if (changed) { SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs()); _view.Redraw(); }
        // No page, no <title>: the title is the URL, as WebView2 reports for an untitled page.
        if (DocumentTitle != uri) { DocumentTitle = uri; DocumentTitleChanged?.Invoke(this, null!); }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = start.NavigationId });
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Scripts.Enqueue(javaScript);
        return Task.FromResult(ScriptHandler?.Invoke(javaScript) ?? "null");
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        DocumentScripts.Enqueue(javaScript);
        return Task.FromResult(DocumentScripts.Count.ToString());
    }

    /// <summary>Recorded in Calls as "RemoveScriptToExecuteOnDocumentCreated {id}"; the id is the script's 1-based place in DocumentScripts.</summary>
    public void RemoveScriptToExecuteOnDocumentCreated(string id) => Calls.Enqueue("RemoveScriptToExecuteOnDocumentCreated " + id);

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        Calls.Enqueue(methodName + " " + parametersAsJson);
        if (methodName == "Page.reload") Go(Source, _index);
        return Task.FromResult("{}");
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => Posted.Enqueue(webMessageAsJson);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => VirtualHosts[hostName] = folderPath;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        => _filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase), resourceContext));

    public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings? printSettings = null)
    {
        try { File.WriteAllText(resultFilePath, "%PDF-1.4\n% WebView2 stand-in: " + Source + "\n%%EOF\n"); return Task.FromResult(true); }
        catch { return Task.FromResult(false); }
    }

    // WebView2 suspends only views that are hidden.
    public Task<bool> TrySuspendAsync() => Task.FromResult(IsSuspended = !_view.Visible);
    public void Resume() => IsSuspended = false;

    // ---------------- Page side (runs on the control's UI thread when its handle exists) -----------------

    private T OnUi<T>(Func<T> f) => _view.InvokeRequired ? (T)_view.Invoke(f) : f();

    /// <summary>The page posts a message (window.chrome.webview.postMessage): raises WebMessageReceived.</summary>
    public void PagePostWebMessage(string json)
        => OnUi(() => { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json }); return 0; });

    /// <summary>The page requests a resource. WebResourceRequested is raised only if a filter matches;
    /// answers the response the host set (null: the host left it to the network), after any deferral completes.</summary>
    public async Task<CoreWebView2WebResourceResponse?> PageRequestResourceAsync(string uri, string headers = "",
        CoreWebView2WebResourceContext context = CoreWebView2WebResourceContext.Media)
    {
        if (!_filters.Any(f => f.Pattern.IsMatch(uri) && (f.Context == CoreWebView2WebResourceContext.All || f.Context == context))) return null;
        var e = new CoreWebView2WebResourceRequestedEventArgs
        {
            Request = new CoreWebView2WebResourceRequest { Uri = uri, Headers = new CoreWebView2HttpRequestHeaders(headers) },
            ResourceContext = context
        };
        OnUi(() => { WebResourceRequested?.Invoke(this, e); return 0; });
        if (e.Deferred is { } d) await d.Task;
        return e.Response;
    }

    /// <summary>The page starts a download: raises DownloadStarting; answers the operation (null if the host cancelled).</summary>
    public CoreWebView2DownloadOperation? PageStartDownload(string uri, string resultFilePath, ulong? totalBytes = null)
        => OnUi(() =>
        {
            var op = new CoreWebView2DownloadOperation { Uri = uri, ResultFilePath = resultFilePath, TotalBytesToReceive = totalBytes };
            var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = op, ResultFilePath = resultFilePath };
            DownloadStarting?.Invoke(this, e);
            if (e.Cancel) return null;
            op.ResultFilePath = e.ResultFilePath;
            return op;
        });

    /// <summary>The page opens a new window (window.open, target=_blank): answers the event's args.</summary>
    public CoreWebView2NewWindowRequestedEventArgs PageRequestNewWindow(string uri)
        => OnUi(() => { var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }; NewWindowRequested?.Invoke(this, e); return e; });

    /// <summary>The page's title changes: raises DocumentTitleChanged when it differs.</summary>
    public void PageSetTitle(string title)
        => OnUi(() => { if (DocumentTitle != title) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null!); } return 0; });

    /// <summary>The page starts or stops playing audio: raises IsDocumentPlayingAudioChanged when it differs.</summary>
    public void PageSetPlayingAudio(bool playing)
        => OnUi(() => { if (IsDocumentPlayingAudio != playing) { IsDocumentPlayingAudio = playing; IsDocumentPlayingAudioChanged?.Invoke(this, null!); } return 0; });
}
