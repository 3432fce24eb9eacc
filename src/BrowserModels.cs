using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MythrilBrowser;

internal sealed class BrowserTab
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "Yeni sekme";
    public string Url { get; set; } = "";
    public string WorkspaceId { get; set; } = "default";
    public bool Pinned { get; set; }
    public bool Muted { get; set; }
    public bool Sleeping { get; set; }
    public bool PlayingAudio { get; set; }
    public string GroupColor { get; set; } = "";
    public double ZoomFactor { get; set; } = 1.0;
    public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public WebView2? View { get; set; }
}

internal sealed class BookmarkItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

internal sealed class DownloadItem
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>in_progress, completed or interrupted.</summary>
    public string State { get; set; } = "in_progress";
    public long ReceivedBytes { get; set; }
    public long? TotalBytes { get; set; }
    [JsonIgnore] public CoreWebView2DownloadOperation? Operation { get; set; }
}

internal sealed class SidebarWebApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    [JsonIgnore] public WebView2? View { get; set; }
}

internal sealed class WorkspaceItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

internal sealed class HistoryEntry
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public long VisitedUtc { get; set; }
}

internal sealed class ClosedTabRecord
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>A user script (.js) or style (.css) kept in the profile's extensions folder.</summary>
internal sealed class UserExtension
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

internal sealed class CrxExtension
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>Counts for a theme package being saved.</summary>
internal struct EmbeddedStats
{
    public int embeddedCount;
    public bool skippedLarge;
}

/// <summary>The embeddedMedia object of a theme package being saved.</summary>
internal struct EmbeddedHolder
{
    public JsonObject embedded;
}

/// <summary>Maps an embedded media key to the media-host URL it was unpacked to.</summary>
internal struct MediaRemapState
{
    public BrowserForm Owner;
    public Dictionary<string, string> remapped;
}
