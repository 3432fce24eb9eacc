// Stand-in for the WebView2 SDK's WinForms control (Microsoft.Web.WebView2.WinForms), a renderer: it
// renders nothing and runs no script. It paints the URL its CoreWebView2 holds, so a screenshot shows
// where each view sits.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Color _background = Color.White;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }
    public double ZoomFactor { get; set; } = 1.0;

    public Color DefaultBackgroundColor
    {
        get => _background;
        set { _background = value; Redraw(); }
    }

    /// <summary>Creates the CoreWebView2 (completes at once); a null environment gets a default one.</summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        CoreWebView2 = new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync());
        Redraw();
    }

    internal void Redraw()
    {
        if (!IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke((Action)Invalidate);
        else Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_background);
        var fore = _background.GetBrightness() < 0.5f ? Color.White : Color.Black;
        using var pen = new Pen(fore);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "(no CoreWebView2)", Font, ClientRectangle, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
