// Mythril chrome page. The host (BrowserForm) places each web page's view over #view and the open
// sidebar app over #sdb; everything else here is the browser's own UI. The page and the host talk only
// through web messages: every control with data-send="<type>" posts {type, ...fields} (the fields come
// from B[type]), and each message the host posts is shown by H[message.type].
'use strict';
const $ = id => document.getElementById(id);
const q = sel => [...document.querySelectorAll(sel)];
const v = id => $(id).value;
const on = id => $(id).checked;
const num = (id, keep = 0) => v(id).trim() === '' ? keep : Number(v(id)) || 0;
const h = s => String(s ?? '').replace(/[&<>"']/g, c => `&#${c.charCodeAt(0)};`);
const web = window.chrome && window.chrome.webview;

let S = {};          // last state message
let Cfg = {};        // settings object (from a state with forceReload)
let T = {};          // active theme object
let media = [];      // last mediaList items
let lastBounds = '';
let ram = 0;         // working set of the last memoryStats, in MB

function post(type, fields) {
    if (web) web.postMessage({ type, ...fields });
}

// ---------------- Sounds of the theme ----------------

function play(name, fallback) {
    const files = T.sounds && T.sounds.files || {};
    const f = files[name] || files[fallback];
    if (f && f.src) new Audio(f.src).play().catch(() => {});
}

function say(text) {
    if (!text) return;
    $('msg').textContent = text;
    $('msg').title = new Date().toLocaleTimeString() + ' ' + text + '\n' + $('msg').title.slice(0, 2000);
}

// ---------------- Fields of each message ----------------

const activeTab = () => (S.tabs || []).find(t => t.id === S.activeTabId) || {};
const hostOf = url => { try { return new URL(url).hostname; } catch { return ''; } };
const siteHost = () => v('vH').trim() || hostOf(activeTab().url);
const tabId = d => d.id ?? v('tSel');

function readSettings() {
    Object.assign(Cfg, {
        searchEngine: v('sE'), httpsOnly: on('sH'), homepageMode: v('sM'), homepageUrl: v('sU'),
        defaultZoom: num('sZ', Cfg.defaultZoom ?? 100), downloadDir: v('sD'), autoSync: on('sA'), labGeckoSync: on('sG')
    });
    return Cfg;
}

function readTheme(d = {}) {
    const colors = T.colors = { ...T.colors, accent: v('tA'), bg: v('tB'), text: v('tF') };
    T.background = { ...T.background, type: v('yT'), color: colors.bg };
    T.layout = { ...T.layout, fontFamily: v('yFf') };
    T.sleepMinutes = num('ySl', T.sleepMinutes ?? 30);
    T.windowOpacity = num('yOp');
    const sites = T.siteThemes = T.siteThemes || [];
    if (d.add && v('yHs').trim()) {
        sites.push({
            host: v('yHs').trim(), enabled: true, useColors: on('yUc'), accent: colors.accent, bgColor: colors.bg,
            textColor: colors.text, wallpaperUrl: v('yWp'), wallpaperDim: num('yDm'), fontPreset: v('yFp'), customCss: v('yCs')
        });
    }
    if (d.del != null) sites.splice(+d.del, 1);
    applyTheme();
    return T;
}

const byId = d => ({ id: tabId(d) });
const withTheme = d => ({ theme: readTheme(d) });
const B = {
    navigate: d => ({ input: d.url ?? v('addr'), searchEngine: v('sE'), httpsOnly: on('sH') }),
    toggleSplitView: d => (tabId(d) !== S.activeTabId ? { tabId: tabId(d) } : {}),
    setTabGroup: d => ({ id: v('tSel'), color: d.color ?? v('tGrp') }),
    setTabAutoReload: () => ({ id: v('tSel'), seconds: num('tSec') }),
    reorderTabs: () => ({ sourceId: v('tSel'), targetId: v('tTo') }),
    createWorkspace: () => ({ name: v('wsN') }),
    toggleBookmark: () => ({ url: activeTab().url || '', title: activeTab().title || '' }),
    removeBookmark: d => ({ url: d.url }),
    downloadAction: d => ({ id: d.id || '', action: d.act }),
    sidebarAddApp: () => ({ name: v('sbN'), url: v('sbU') }),
    sidebarRemoveApp: d => ({ id: d.id ?? S.activeSidebarAppId ?? '' }),
    findInPage: d => ({ query: v('fq'), backward: !!d.back, clear: !!d.clear }),
    zoomTab: d => ({ action: d.act }),
    translatePage: () => ({ targetLang: v('tl') }),
    mediaControl: d => ({ tabId: d.tab ?? v('tSel'), action: d.act ?? v('mAct'), value: d.act ? 1 : num('mVal') }),
    clearBrowsingData: d => ({ scope: d.scope }),
    settingsChanged: () => ({ settings: readSettings() }),
    exportProfileBundle: () => ({ options: Object.fromEntries(q('#bo input').map(i => [i.value, i.checked])) }),
    pickFile: d => ({ target: d.target, auto4K: on('y4') }),
    themeChanged: withTheme, saveThemeDialog: withTheme, exportGecko: withTheme, launchExternalGecko: withTheme,
    switchEngine: () => ({ engine: Cfg.engine = v('yEn'), theme: readTheme() }),
    toggleExtension: (d, el) => ({ id: d.id, enabled: el.checked }),
    toggleCrxExtension: (d, el) => ({ id: d.id, enabled: el.checked }),
    storeSearch: () => ({ query: v('xQ') }),
    storeInstall: () => ({ input: v('xI') }),
    completeOnboarding: d => ({ usage: v('obU'), engine: v('obE'), priority: v('obP'), accountMode: v('obM'), skipped: !!d.skip }),
    accountRegister: () => ({ email: v('aE'), password: v('aP'), displayName: v('aN') }),
    accountVerifyEmail: () => ({ email: v('aE'), code: v('aC') }),
    accountResendVerification: () => ({ email: v('aE') }),
    accountSendPasswordReset: () => ({ email: v('aE') }),
    accountResetPassword: () => ({ email: v('aE'), code: v('aC'), newPassword: v('aW') }),
    accountLogin: () => ({ email: v('aE'), password: v('aP'), code: v('aC') }),
    accountUpdateProfile: () => ({ displayName: v('aN') }),
    accountChangePassword: () => ({ currentPassword: v('aP'), newPassword: v('aW') }),
    accountConfirm2Fa: () => ({ code: v('aC') }),
    accountRegenerateRecovery: () => ({ password: v('aP') }),
    accountDisable2Fa: () => ({ password: v('aP') }),
    accountSyncPush: () => ({ settings: readSettings(), theme: readTheme() }),
    toggleSiteShield: () => ({ host: siteHost() }),
    toggleForceDark: (d, el) => ({ scope: d.scope, host: siteHost(), enabled: el.checked }),
    importBrowserBookmarks: d => ({ sourceId: d.src }),
    setRamLimiter: () => (Cfg.ramLimiter = { enabled: on('mE'), limitMb: num('mL') }),
    setDpiConfig: () => ({ enabled: on('dE'), provider: v('dPv'), customDohUrl: v('dU'), splitTls: on('dS'), chunkBytes: num('dC') }),
    setRgxConfig: () => ({ config: Cfg.rgx = JSON.parse(v('sR').trim() || '{}') }),
    createProfile: () => ({ name: v('prN') }),
    googleAccountAdd: () => ({ label: v('gL'), email: v('gM') }),
    googleOpenService: d => ({ service: v('gS'), authUser: Number(d.au) || 0 }),
    passwordSave: () => ({ site: v('wS'), username: v('wU'), password: v('wP') })
};
for (const t of ['activateTab', 'closeTab', 'pinTab', 'duplicateTab', 'closeOtherTabs', 'closeTabsRight', 'toggleMuteTab',
    'sleepTab', 'wakeTab', 'switchWorkspace', 'deleteWorkspace', 'sidebarOpenApp', 'removeExtension', 'removeCrxExtension',
    'openProfileWindow', 'deleteProfile', 'googleAccountRemove', 'passwordDelete', 'passwordAutofill']) B[t] = byId;

function send(type, el) {
    let fields;
    try { fields = B[type] ? B[type](el ? el.dataset : {}, el) : {}; }
    catch { say('Geçersiz değer.'); return; }
    post(type, fields);
    play(type, 'click');
}

// ---------------- Host messages ----------------

const H = {
    state: render,
    notify: m => say(m.message),
    accountResult: m => {
        say(m.message || m.error || (m.needs2Fa ? 'Doğrulama kodunu girin.' : m.ok ? 'İşlem tamam.' : 'İşlem başarısız.'));
        $('aSt').dataset.last = m.action;
    },
    twoFaSetup: m => { $('a2f').textContent = m.ok ? `Gizli anahtar: ${m.secret}\n${m.otpauthUrl}\n${m.error || ''}` : m.error || '2FA kurulamadı.'; },
    twoFaConfirmed: m => { $('a2f').textContent = m.ok ? 'Kurtarma kodları:\n' + (m.recoveryCodes || []).join('\n') : m.error || '2FA onaylanamadı.'; },
    findResult: m => { $('fr').textContent = m.count + ' eşleşme'; },
    generatedPassword: m => { $('wP').value = m.password; say('Güçlü parola üretildi.'); },
    downloadDirPicked: m => { $('sD').value = m.path; send('settingsChanged'); },
    memoryStats: m => {
        ram = m.workingSetMb;
        showStatus();
        $('mms').textContent = `Çalışma kümesi: ${m.workingSetMb} MB\nÖzel bellek: ${m.privateMb} MB\nSekme: ${m.tabs}, uyuyan: ${m.sleepingTabs}\nUyku süresi: ${m.sleepMinutes} dk`;
    },
    mediaList: m => { media = m.items || []; renderMedia(); },
    filePicked: filePicked,
    adFiltersUpdated: m => say(`Reklam filtreleri güncellendi: ${m.rules} kural (${new Date(m.updatedAt).toLocaleString()})`),
    dpiDohResult: m => { $('dR').textContent = m.ok ? `DoH tamam: ${m.ip} · ${m.ms} ms · ${m.endpoint}` : `DoH başarısız (${m.endpoint || ''})`; }
};

function filePicked(m) {
    const file = { src: m.url, name: m.name };
    const bg = T.background = T.background || {};
    if (m.target === 'wallpaper') { $('yWp').value = m.url; return; }
    if (m.target === 'image' || m.target === 'video') { bg[m.target] = file; $('yT').value = m.target; }
    else if (m.target === 'font') T.layout = { ...T.layout, customFontUrl: m.url };
    else if (m.target === 'sound') {
        T.sounds = T.sounds || {};
        T.sounds.files = { ...T.sounds.files, [v('ySn').trim() || 'click']: file };
    }
    else return;
    send('themeChanged');
}

// ---------------- Theme ----------------

function applyTheme() {
    const c = T.colors || {}, bg = T.background || {}, l = T.layout || {}, root = document.documentElement.style;
    root.cssText = '';
    if (c.accent) root.setProperty('--ac', c.accent);
    if (c.bg || bg.color) root.setProperty('--bg', c.bg || bg.color);
    if (c.text) root.setProperty('--fg', c.text);
    const img = bg.type === 'image' && bg.image && bg.image.src;
    const vid = bg.type === 'video' && bg.video && bg.video.src;
    document.body.style.backgroundImage = img ? `url("${img}")` : '';
    const video = $('bgv');
    video.hidden = !vid;
    if (!vid) video.removeAttribute('src');
    else if (video.getAttribute('src') !== vid) { video.src = vid; video.play().catch(() => {}); }
    $('font').textContent = l.customFontUrl ? `@font-face{font-family:MythrilCustom;src:url("${l.customFontUrl}")}` : '';
    document.body.style.fontFamily = l.fontFamily || (l.customFontUrl ? 'MythrilCustom' : '');
    list('stl', T.siteThemes || [], (s, i) => row(`${s.host}${s.enabled === false ? ' (kapalı)' : ''}`, bt('themeChanged', 'Sil', { del: i })));
}

function fillForms() {
    const set = (id, val) => { if (val != null && val !== '') $(id).value = val; };
    const check = (id, val) => { $(id).checked = !!val; };
    set('sE', Cfg.searchEngine); check('sH', Cfg.httpsOnly); set('sM', Cfg.homepageMode); set('sU', Cfg.homepageUrl);
    set('sZ', Cfg.defaultZoom); set('sD', Cfg.downloadDir); check('sA', Cfg.autoSync); check('sG', Cfg.labGeckoSync);
    set('yEn', Cfg.engine); $('sR').value = JSON.stringify(Cfg.rgx || {});
    const ram = Cfg.ramLimiter || {};
    check('mE', ram.enabled); set('mL', ram.limitMb);
    const c = T.colors || {}, l = T.layout || {};
    set('tA', c.accent); set('tB', c.bg || (T.background || {}).color); set('tF', c.text);
    set('yT', (T.background || {}).type || 'solid'); set('yFf', l.fontFamily); set('ySl', T.sleepMinutes); set('yOp', T.windowOpacity);
    const p = S.privacy || {};
    check('dE', p.dpiEnabled); set('dPv', p.dpiProvider); set('dU', p.customDohUrl); check('dS', p.splitTls); set('dC', p.chunkBytes);
}

// ---------------- State ----------------

const bt = (type, label, data = {}) =>
    `<button data-send=${type}${Object.entries(data).map(([k, x]) => ` data-${k}="${h(x)}"`).join('')}>${label}</button>`;
const row = (text, buttons = '') => `<div class=row><span title="${h(text)}">${h(text)}</span>${buttons}</div>`;
function list(id, items, fn) {
    $(id).innerHTML = items.map(fn).join('') || '<i>Boş</i>';
}
const dlState = { in_progress: 'iniyor', completed: 'bitti', interrupted: 'kesildi' };
const mb = n => (n / 1048576).toFixed(1) + ' MB';

let first = true;
function render(s) {
    S = s;
    if (s.forceReload || first) {
        if (s.forceReload) { Cfg = s.settings || {}; T = s.theme || {}; }
        fillForms();
        applyTheme();
    }
    const act = activeTab();
    const ws = s.activeWorkspaceId || 'default';
    const tabs = (s.tabs || []).filter(t => (t.workspaceId || 'default') === ws);
    $('tabs').innerHTML = tabs.map(t => `<div class="tab${t.active ? ' on' : ''}${t.split ? ' sp' : ''}${t.sleeping ? ' zz' : ''}${t.pinned ? ' pin' : ''}"` +
        ` draggable=true data-send=activateTab data-id="${h(t.id)}" title="${h(t.title)}\n${h(t.url)}" style="border-top-color:${h(t.groupColor) || 'transparent'}">` +
        `${t.pinned ? '📌' : ''}${t.muted ? '🔇' : t.playingAudio ? '🔊' : ''}${t.sleeping ? '💤' : ''}${t.split ? '◫' : ''}` +
        `<span>${h(t.title || 'Yeni sekme')}</span><b data-send=closeTab data-id="${h(t.id)}">×</b></div>`).join('');
    const options = tabs.map(t => `<option value="${h(t.id)}">${h(t.title || 'Yeni sekme')}</option>`).join('');
    const pick = $('tSel').value;
    $('tSel').innerHTML = $('tTo').innerHTML = options;
    $('tSel').value = tabs.some(t => t.id === pick) ? pick : act.id;
    if (document.activeElement !== $('addr')) $('addr').value = act.url || '';
    $('zm').textContent = Math.round((s.zoom || 1) * 100) + '%';
    const marks = s.bookmarks || [];
    $('star').textContent = marks.some(b => b.url === act.url) ? '★' : '☆';
    $('ttl').textContent = 'Mythril' + (s.privateMode ? ' (Gizli)' : '') +
        ((s.profileId || 'default') !== 'default' ? ' · ' + (((s.profiles || []).find(p => p.id === s.profileId) || {}).name || s.profileId) : '');

    const link = b => `<a data-send=navigate data-url="${h(b.url)}" title="${h(b.url)}">${h(b.title || b.url)}</a>`;
    $('bmb').innerHTML = marks.map(link).join('');
    $('ntp').innerHTML = act.url ? '' : marks.map(link).join('');
    list('bml', marks, b => row(b.title || b.url, bt('navigate', 'Aç', { url: b.url }) + bt('removeBookmark', 'Sil', { url: b.url })));
    $('bsl').innerHTML = (s.browserSources || []).map(b => bt('importBrowserBookmarks', h(b.name), { src: b.id })).join('');
    list('dll', s.downloads || [], d => row(`${d.fileName || d.url} · ${dlState[d.state] || d.state} · ${mb(d.receivedBytes || 0)}${d.totalBytes ? ' / ' + mb(d.totalBytes) : ''}`,
        ['open:Aç', 'folder:Klasör', 'cancel:İptal', 'remove:Kaldır'].map(a => bt('downloadAction', a.split(':')[1], { id: d.id, act: a.split(':')[0] })).join('')));
    list('hil', s.history || [], e => `<div class=row><a data-send=navigate data-url="${h(e.url)}" title="${h(e.url)}">${h(e.title || e.url)}</a>` +
        `<small>${new Date(e.visitedUtc * 1000).toLocaleString()}</small></div>`);

    const spaces = s.workspaces || [];
    list('wsl', spaces, w => row(w.name + (w.id === ws ? ' ✓' : ''), bt('switchWorkspace', 'Geç', { id: w.id }) + (w.id === 'default' ? '' : bt('deleteWorkspace', 'Sil', { id: w.id }))));
    const apps = s.sidebarApps || [];
    $('rail').innerHTML = spaces.map(w => `<button data-send=switchWorkspace data-id="${h(w.id)}" class="${w.id === ws ? 'on' : ''}" title="${h(w.name)}">${h((w.name || '?')[0])}</button>`).join('') +
        '<hr>' + apps.map(a => `<button data-send=sidebarOpenApp data-id="${h(a.id)}" class="${a.id === s.activeSidebarAppId ? 'on' : ''}" title="${h(a.name)}">${h((a.name || '?')[0])}</button>`).join('');
    list('sbl', apps, a => row(`${a.name} · ${a.url}`, bt('sidebarOpenApp', 'Aç', { id: a.id }) + bt('sidebarRemoveApp', 'Kaldır', { id: a.id })));
    const app = apps.find(a => a.id === s.activeSidebarAppId);
    $('side').hidden = !app;
    $('sdn').textContent = app ? app.name : '';

    const a = s.account || {};
    $('pA').classList.toggle('in', !!a.signedIn);
    $('onb').hidden = a.onboardingCompleted !== false;
    if (a.onboardingCompleted === false && first) openPanel('pA');
    $('aSt').textContent = a.signedIn
        ? `${a.displayName || a.email} (${a.email}) · 2FA ${a.twoFactorEnabled ? 'açık, ' + a.recoveryCodesRemaining + ' kurtarma kodu' : 'kapalı'} · ${a.cloudMode || ''}` +
          ` · bulut ${a.cloudSignedIn ? 'bağlı' : 'bağlı değil'} · ${a.syncCount || 0} yedek${a.lastSyncUtc ? ', son ' + new Date(a.lastSyncUtc * 1000).toLocaleString() : ''}`
        : `Oturum açılmadı · ${a.cloudMode || ''}`;
    list('gal', s.googleAccounts || [], g => row(`${g.label} <${g.email}> · u/${g.authUser}`,
        bt('googleOpenService', 'Aç', { au: g.authUser }) + bt('googleAccountRemove', 'Kaldır', { id: g.id })));
    list('pwl', s.passwords || [], p => row(`${p.site} · ${p.username}`, bt('passwordAutofill', 'Doldur', { id: p.id }) + bt('passwordDelete', 'Sil', { id: p.id })));
    const toggle = (type, e, text) => `<div class=row><input type=checkbox data-send=${type} data-id="${h(e.id)}"${e.enabled ? ' checked' : ''}><span>${h(text)}</span>` +
        bt(type === 'toggleExtension' ? 'removeExtension' : 'removeCrxExtension', 'Kaldır', { id: e.id }) + '</div>';
    list('exl', s.extensions || [], e => toggle('toggleExtension', e, `${e.name} (${e.kind})`));
    list('crl', s.crxExtensions || [], e => toggle('toggleCrxExtension', e, `${e.name} ${e.version || ''}`));
    list('prl', s.profiles || [], p => row(p.name + (p.id === s.profileId ? ' ✓' : ''), bt('openProfileWindow', 'Aç', { id: p.id }) + (p.id === 'default' ? '' : bt('deleteProfile', 'Sil', { id: p.id }))));

    const p = s.privacy || {}, host = siteHost();
    $('vSh').textContent = host ? `${host}: koruma ${(p.shieldOff || []).includes(host) ? 'kapalı' : 'açık'}` : '';
    $('vDs').checked = (p.forceDarkHosts || []).includes(host);
    $('vDa').checked = !!p.forceDarkAll;
    $('vAd').textContent = `${s.adFilterRules || 0} filtre kuralı`;
    first = false;
    showStatus();
    bounds();
}

// The status bar counts the tabs of the last state.
function showStatus() {
    const tabs = S.tabs || [];
    $('mem').textContent = `${ram} MB · ${tabs.length} sekme (${tabs.filter(t => t.sleeping).length} uyuyor)`;
}

function renderMedia() {
    list('mdl', media, m => row(`${m.kind} · ${m.title || m.src} · ${m.paused ? 'duraklatıldı' : 'oynuyor'}${m.muted ? ' · sessiz' : ''}`,
        bt('mediaControl', '⏯', { tab: m.tabId, act: 'togglePlay' }) + bt('mediaControl', '🔇', { tab: m.tabId, act: 'mute' })));
}

// ---------------- Layout: where the host places the page views ----------------

function rect(el) {
    const r = el.getBoundingClientRect(), k = window.devicePixelRatio || 1;
    return { x: Math.round(r.left * k), y: Math.round(r.top * k), width: Math.round(r.width * k), height: Math.round(r.height * k) };
}

function bounds() {
    const m = rect($('view'));
    if (!$('side').hidden) m.sidebar = rect($('sdb'));
    const json = JSON.stringify(m);
    if (json === lastBounds) return;
    lastBounds = json;
    post('viewportBounds', m);
}

function openPanel(id) {
    $('sec').value = id;
    q('section').forEach(x => x.classList.toggle('on', x.id === id));
    $('panel').hidden = !id;
    bounds();
}

// ---------------- Wiring ----------------

// <p data-b="type:Label|type.key=value:Label"> becomes a row of <button data-send=type data-key=value>Label</button>.
for (const p of q('[data-b]')) {
    p.insertAdjacentHTML('afterbegin', p.dataset.b.split('|').map(item => {
        const [spec, label] = item.split(':'), [type, ...data] = spec.split('.');
        return bt(type, h(label), Object.fromEntries(data.map(x => x.split('='))));
    }).join(''));
}
for (const s of q('section')) $('sec').insertAdjacentHTML('beforeend', `<option value=${s.id}>${h(s.dataset.t)}</option>`);
$('bo').innerHTML = [['settings', 'Ayarlar'], ['theme', 'Tema'], ['bookmarks', 'Yer imleri'], ['sidebar', 'Kenar çubuğu'], ['workspaces', 'Çalışma alanları'], ['media', 'Medya']]
    .map(([k, l]) => `<label><input type=checkbox value=${k} checked> ${l}</label>`).join('');

document.addEventListener('click', e => {
    const el = e.target.closest('[data-send]');
    if (el && !el.dataset.on) send(el.dataset.send, el);
});
document.addEventListener('mousedown', e => {
    const el = e.target.closest('[data-send]');
    if (e.button === 0 && el && el.dataset.on === 'mousedown') post(el.dataset.send, {});
});
document.addEventListener('auxclick', e => {
    const tab = e.target.closest('.tab');
    if (e.button === 1 && tab) post('closeTab', { id: tab.dataset.id });
});
document.addEventListener('keydown', e => {
    if (e.key === 'Enter' && e.target.dataset.enter) send(e.target.dataset.enter, e.target);
});
$('top').addEventListener('dblclick', e => { if (e.target === $('top') || e.target === $('ttl')) post('toggleMaximize', {}); });
$('tabs').addEventListener('contextmenu', e => {
    const tab = e.target.closest('.tab');
    if (!tab) return;
    e.preventDefault();
    $('tSel').value = tab.dataset.id;
    openPanel('pT');
});
$('tabs').addEventListener('dragstart', e => e.dataTransfer.setData('text/plain', e.target.dataset.id || ''));
$('tabs').addEventListener('dragover', e => e.preventDefault());
$('tabs').addEventListener('drop', e => {
    const tab = e.target.closest('.tab'), source = e.dataTransfer.getData('text/plain');
    e.preventDefault();
    if (tab && source && source !== tab.dataset.id) post('reorderTabs', { sourceId: source, targetId: tab.dataset.id });
});
$('sec').addEventListener('change', () => openPanel(v('sec')));

if (web) {
    web.addEventListener('message', e => {
        const m = e.data || {};
        if (H[m.type]) H[m.type](m);
        if (m.type !== 'state' && m.type !== 'memoryStats') play(m.type, m.type === 'notify' ? 'notify' : '');
    });
}
new ResizeObserver(bounds).observe($('view'));
new ResizeObserver(bounds).observe($('sdb'));
window.addEventListener('resize', bounds);
post('ready', {});
bounds();
