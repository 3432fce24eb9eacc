/*
 * Pushes the account's settings, theme and extension list after a cancellable delay, and switches
 * which web app the sidebar shows. The push runs only if the wait completes while auto-sync is on
 * and the user is signed in, then queues SyncOwnerState on the form. Switching apps hides and
 * suspends the shown app, then creates or resumes the chosen one's WebView2.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace MythrilBrowser;

internal sealed partial class BrowserForm : Form
{
    #region Browser chrome

    private sealed partial class AutoSyncContext
    {
        internal async Task PushAfterDelayAsync()
        {
            try
            {
                // Cancelling the token makes the delay throw, and the catch below swallows it, so
                // a cancelled push ends silently.
                await Task.Delay(delayMs, cts.Token);
                // These conditions are checked again after the wait because they may have changed
                // while it ran.
                if (cts.IsCancellationRequested || !Owner._autoSync || !Owner._account.IsSignedIn)
                {
                    return;
                }

                // A missing node is sent as an empty JSON object rather than null.
                string settingsJson = Owner._settingsNode?.ToJsonString() ?? "{}";
                string themeJson = Owner._activeThemeNode?.ToJsonString() ?? "{}";
                string extensionsJson = JsonSerializer.Serialize(new
                {
                    CrxExtensions = Owner._crxExtensions.Select(c => new { c.Id, c.Name, c.Version, c.Enabled }),
                    UserExtensions = Owner._extensions.Select(e => new { e.Id, e.Name, e.Kind, e.Enabled })
                });
                await Owner._account.PushAccountPayloadAsync(settingsJson, extensionsJson, themeJson);
                // The delegate is built once and cached in Continuation; BeginInvoke queues it on
                // the form's thread without waiting.
                Owner.BeginInvoke(Continuation ??= new Action(SyncOwnerState));
            }
            catch
            {
                //ignored
            }
        }
    }

    private async Task HandleSidebarOpenAppAsync(string id)
    {
        // Picking the app that is already active works as a toggle and closes the sidebar.
        if (_activeSidebarAppId == id)
        {
            await HandleSidebarCloseAsync();
            return;
        }

        SidebarWebApp? current = _sidebarApps.FirstOrDefault(a => a.Id == _activeSidebarAppId);
        if (current?.View?.CoreWebView2 != null)
        {
            current.View.Visible = false;
            try
            {
                await current.View.CoreWebView2.TrySuspendAsync();
            }
            catch
            {
                //ignored
            }
        }

        SidebarWebApp? targetApp = _sidebarApps.FirstOrDefault(a => a.Id == id);
        if (targetApp == null || _env == null)
        {
            return;
        }

        _activeSidebarAppId = targetApp.Id;
        // A view is created only on first open, added hidden, initialized with the shared
        // environment, then pointed at the app's URL.
        if (targetApp.View == null)
        {
            WebView2 webView = new WebView2
            {
                Visible = false,
                DefaultBackgroundColor = Color.FromArgb(28, 27, 34)
            };
            Controls.Add(webView);
            await webView.EnsureCoreWebView2Async(_env);
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.UserAgent = ChromiumUserAgent;
            webView.CoreWebView2.Navigate(targetApp.Url);
            targetApp.View = webView;
        }
        else
        {
            try
            {
                targetApp.View.CoreWebView2?.Resume();
            }
            catch
            {
                //ignored
            }
        }

        SyncStateToChrome(false);
        UpdateSidebarPanelVisibility();
    }
    #endregion
}
