/*
 * Handles commands from the browser chrome that change bookmarks, downloads, tabs and the page in
 * the active tab. Each handler finds its target in the form's shared _bookmarks, _downloads or
 * _tabs list by id or URL and changes it. Most handlers then call SyncStateToChrome(false) so the
 * chrome shows the new state, and the bookmark handler also persists its list with SaveBookmarks.
 * Handlers that navigate call EnsureTabWebViewAsync before they touch View.CoreWebView2.
 * Picture-in-picture and reader mode inject scripts into the active page and report back to the
 * chrome as notify messages through PostToChrome.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Text.Json;

namespace MythrilBrowser
{
    internal sealed partial class BrowserForm : Form
    {
        /// <summary>
        /// Toggles a bookmark keyed by URL. A matching entry is removed, otherwise a new one is
        /// added, and either way the list is saved and the chrome resynced before a notify message
        /// is posted.
        /// </summary>
        private void HandleToggleBookmark(string url, string title)
        {
            // Only URLs that begin with "http" qualify, which covers http and https but rejects
            // blank input and other schemes.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http"))
            {
                return;
            }

            BookmarkItem existing = _bookmarks.FirstOrDefault(b => string.Equals(b.Url, url, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                _bookmarks.Remove(existing);
                SaveBookmarks();
                SyncStateToChrome(false);
                PostToChrome(new { type = "notify", message = "Yer imi kaldırıldı." });
                return;
            }

            // The id is built from the current Unix time in milliseconds, for example
            // "bm-1700000000000", and a blank title falls back to FormatHostTitle of the URL.
            _bookmarks.Add(new BookmarkItem
            {
                Id = $"bm-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                Title = string.IsNullOrWhiteSpace(title) ? FormatHostTitle(url) : title,
                Url = url
            });
            SaveBookmarks();
            SyncStateToChrome(false);
            PostToChrome(new { type = "notify", message = "Yer imlerine eklendi." });
        }

        /// <summary>
        /// Dispatches a download action by its string name. "clearCompleted" needs no id, while
        /// every other action first looks up the item by id and quietly returns if it is not found.
        /// </summary>
        private void HandleDownloadAction(string id, string action)
        {
            if (action == "clearCompleted")
            {
                // Every entry in any state other than "in_progress" is dropped, so only running
                // downloads stay in the list.
                _downloads.RemoveAll(d => d.State != "in_progress");
                SyncStateToChrome(false);
                return;
            }

            DownloadItem item = _downloads.FirstOrDefault(d => d.Id == id);
            if (item == null)
            {
                return;
            }

            // Any exception from cancelling or from launching the shell is swallowed, so a failed
            // action shows no error to the user.
            try
            {
                if (action == "cancel")
                {
                    // When no operation is attached, cancel does nothing, and this branch does not
                    // resync the chrome.
                    item.Operation?.Cancel();
                }
                else if (action == "open" && File.Exists(item.FilePath))
                {
                    // UseShellExecute lets the shell open the file with the application associated
                    // with its type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FilePath) { UseShellExecute = true });
                }
                else if (action == "folder" && File.Exists(item.FilePath))
                {
                    // explorer.exe with /select opens the containing folder with the file
                    // highlighted, and the path is quoted so that spaces survive.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{item.FilePath}\"") { UseShellExecute = true });
                }
                else if (action == "clear" || action == "remove")
                {
                    _downloads.Remove(item);
                    SyncStateToChrome(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the active tab when the id matches no tab. The copy keeps the source's
        /// URL, workspace and group color.
        /// </summary>
        private async Task HandleDuplicateTabAsync(string id)
        {
            BrowserTab src = _tabs.FirstOrDefault(t => t.Id == id) ?? GetActiveTab();
            if (src == null)
            {
                return;
            }

            BrowserTab dup = CreateTab(src.Url, true, src.WorkspaceId);
            dup.GroupColor = src.GroupColor;
            // A source with a blank URL gets no WebView and no navigation, so only the tab entry
            // is created.
            if (!string.IsNullOrWhiteSpace(src.Url))
            {
                await EnsureTabWebViewAsync(dup);
                dup.View.CoreWebView2.Navigate(src.Url);
            }
            UpdateTabVisibility();
            SyncStateToChrome(false);
        }

        /// <summary>
        /// The id list is copied with ToList before the loop because CloseTab changes _tabs while
        /// it runs.
        /// </summary>
        private void HandleCloseOtherTabs(string id)
        {
            string keepId = string.IsNullOrEmpty(id) ? _activeTabId : id;
            BrowserTab keep = _tabs.FirstOrDefault(t => t.Id == keepId);
            if (keep == null)
            {
                return;
            }

            foreach (string tabId in _tabs.Where(t => t.Id != keepId).Select(t => t.Id).ToList())
            {
                CloseTab(tabId);
            }
            // Setting _activeTabId after all the closes makes the kept tab the active one.
            _activeTabId = keepId;
            UpdateTabVisibility();
            SyncStateToChrome(false);
        }

        /// <summary>
        /// Only tabs in the reference tab's workspace are considered, and pinned tabs to its right
        /// are kept. For workspace tabs [A, B(ref), C pinned, D], only D is closed.
        /// </summary>
        private void HandleCloseTabsRight(string id)
        {
            string refId = string.IsNullOrEmpty(id) ? _activeTabId : id;
            BrowserTab refTab = _tabs.FirstOrDefault(t => t.Id == refId);
            if (refTab == null)
            {
                return;
            }

            List<BrowserTab> workspaceTabs = _tabs.Where(t => t.WorkspaceId == refTab.WorkspaceId).ToList();
            int idx = workspaceTabs.IndexOf(refTab);
            if (idx < 0)
            {
                return;
            }

            foreach (string tabId in workspaceTabs.Skip(idx + 1).Where(t => !t.Pinned).Select(t => t.Id).ToList())
            {
                CloseTab(tabId);
            }
            UpdateTabVisibility();
            SyncStateToChrome(false);
        }

        private async Task HandleTogglePipAsync()
        {
            // With no active tab or WebView, the user gets a notice instead of a script call.
            CoreWebView2 core = GetActiveTab()?.View?.CoreWebView2;
            if (core == null)
            {
                PostToChrome(new { type = "notify", message = "PiP için önce video içeren bir sayfa açın." });
                return;
            }

            // The script leaves picture-in-picture if it is active. Otherwise it picks the largest
            // on-screen video whose metadata is loaded (readyState >= 1) and whose width is
            // non-zero, strips disablepictureinpicture, and returns 'exit', 'none', 'ok' or
            // 'err:…'.
            string result = await core.ExecuteScriptAsync(@"(async function(){
  try {
    if (document.pictureInPictureElement) {
      await document.exitPictureInPicture();
      return 'exit';
    }
    const vids = [...document.querySelectorAll('video')].filter(v => v.readyState >= 1 && v.videoWidth > 0);
    vids.sort((a, b) => (b.clientWidth * b.clientHeight) - (a.clientWidth * a.clientHeight));
    const target = vids[0];
    if (!target) return 'none';
    target.removeAttribute('disablepictureinpicture');
    await target.requestPictureInPicture();
    return 'ok';
  } catch (e) {
    return 'err:' + (e && e.message ? e.message : 'failed');
  }
})();");

            // ExecuteScriptAsync returns the value JSON-encoded, so the check is a substring
            // match. Only 'none' produces a notice, and 'ok', 'exit' and errors stay silent.
            if (result.Contains("none"))
            {
                PostToChrome(new { type = "notify", message = "Sayfada oynatılabilir video bulunamadı." });
            }
        }

        private async Task HandleToggleReaderModeAsync()
        {
            CoreWebView2 core = GetActiveTab()?.View?.CoreWebView2;
            if (core == null)
            {
                PostToChrome(new { type = "notify", message = "Okuma modu için bir web sayfası açın." });
                return;
            }

            // The script toggles an overlay found by its fixed id. It gathers p, h2, h3, li and
            // blockquote text longer than 25 characters from article, main or body, keeps the
            // first 140 blocks and renders li as p. With no blocks it falls back to the first 8000
            // characters of text. Font size moves in steps of 2 between 14 and 28 px, and page
            // scrolling stays hidden while the overlay is open.
            await core.ExecuteScriptAsync(@"(function(){
  const existing = document.getElementById('mythril-reader-overlay');
  if (existing) { existing.remove(); document.documentElement.style.overflow = ''; return 'off'; }
  const src = document.querySelector('article') || document.querySelector('main') || document.body;
  const title = document.querySelector('h1')?.innerText?.trim() || document.title || 'Okuma modu';
  const blocks = [...src.querySelectorAll('p, h2, h3, li, blockquote')]
    .map(el => ({ tag: el.tagName.toLowerCase(), text: el.innerText.trim() }))
    .filter(b => b.text.length > 25);

  const overlay = document.createElement('div');
  overlay.id = 'mythril-reader-overlay';
  Object.assign(overlay.style, {
    position: 'fixed', inset: '0', zIndex: '2147483647', overflowY: 'auto',
    background: '#1c1b22', color: '#ececf1', fontFamily: 'Georgia, Cambria, serif',
    padding: '40px 24px 80px', lineHeight: '1.75', fontSize: '18px'
  });

  const wrap = document.createElement('div');
  Object.assign(wrap.style, { maxWidth: '680px', margin: '0 auto' });

  const bar = document.createElement('div');
  Object.assign(bar.style, {
    display: 'flex', justifyContent: 'space-between', alignItems: 'center', gap: '10px',
    paddingBottom: '18px', marginBottom: '26px', borderBottom: '1px solid rgba(255,255,255,0.12)',
    fontFamily: 'Segoe UI, sans-serif', fontSize: '13px'
  });

  let fontSize = 18;
  let dark = true;
  bar.innerHTML = `
    <span style=""opacity:.75"">Mythril Okuma Modu</span>
    <div style=""display:flex;gap:8px;"">
      <button id=""mr-minus"" style=""padding:5px 10px;border-radius:6px;border:1px solid rgba(255,255,255,.15);background:transparent;color:inherit;cursor:pointer;"">A-</button>
      <button id=""mr-plus"" style=""padding:5px 10px;border-radius:6px;border:1px solid rgba(255,255,255,.15);background:transparent;color:inherit;cursor:pointer;"">A+</button>
      <button id=""mr-theme"" style=""padding:5px 10px;border-radius:6px;border:1px solid rgba(255,255,255,.15);background:transparent;color:inherit;cursor:pointer;"">Açık / Koyu</button>
      <button id=""mr-close"" style=""padding:5px 12px;border-radius:6px;border:none;background:#0a84ff;color:#fff;cursor:pointer;"">Kapat</button>
    </div>
  `;
  wrap.appendChild(bar);

  const h1 = document.createElement('h1');
  h1.textContent = title;
  Object.assign(h1.style, { fontSize: '30px', lineHeight: '1.25', marginBottom: '24px', fontFamily: 'Segoe UI, sans-serif' });
  wrap.appendChild(h1);

  if (!blocks.length) {
    const p = document.createElement('p');
    p.textContent = (src.innerText || '').slice(0, 8000);
    wrap.appendChild(p);
  } else {
    for (const b of blocks.slice(0, 140)) {
      const el = document.createElement(b.tag === 'li' ? 'p' : b.tag);
      el.textContent = b.text;
      el.style.marginBottom = '16px';
      if (b.tag === 'h2' || b.tag === 'h3') {
        el.style.fontFamily = 'Segoe UI, sans-serif';
        el.style.marginTop = '26px';
      }
      wrap.appendChild(el);
    }
  }

  overlay.appendChild(wrap);
  document.documentElement.appendChild(overlay);
  document.documentElement.style.overflow = 'hidden';

  bar.querySelector('#mr-minus').onclick = () => { fontSize = Math.max(14, fontSize - 2); overlay.style.fontSize = fontSize + 'px'; };
  bar.querySelector('#mr-plus').onclick = () => { fontSize = Math.min(28, fontSize + 2); overlay.style.fontSize = fontSize + 'px'; };
  bar.querySelector('#mr-theme').onclick = () => {
    dark = !dark;
    overlay.style.background = dark ? '#1c1b22' : '#f7f6f2';
    overlay.style.color = dark ? '#ececf1' : '#1b1b1f';
  };
  bar.querySelector('#mr-close').onclick = () => { overlay.remove(); document.documentElement.style.overflow = ''; };
  return 'on';
})();");
        }

        private async Task NavigateActiveTabAsync(string rawInput)
        {
            // Blank input leaves the tab as it is.
            if (string.IsNullOrWhiteSpace(rawInput)) return;
            // With no active tab, a fresh tab is created so the input always has somewhere to go.
            BrowserTab tab = GetActiveTab() ?? CreateTab("", true, null);
            // The title is set from the host of the normalized URL before navigation starts.
            string url = NormalizeUrl(rawInput);
            tab.Url = url;
            tab.Title = FormatHostTitle(url);
            // The tab is marked awake and stamped as recently used before its WebView is ensured,
            // so that CoreWebView2 exists for Navigate.
            tab.Sleeping = false;
            tab.LastActiveUtc = DateTime.UtcNow;
            await EnsureTabWebViewAsync(tab);
            tab.View.CoreWebView2.Navigate(url);
            UpdateTabVisibility();
            SyncStateToChrome(false);
        }
    }
}
