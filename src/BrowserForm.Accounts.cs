using System.Text.Json;

namespace MythrilBrowser;

/// <summary>A Google account the user signed into, by its sign-in slot (authuser / u/N).</summary>
internal sealed class GoogleAccountItem
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Email { get; set; } = "";
    public int AuthUser { get; set; }
}

internal sealed partial class BrowserForm : Form
{
    private List<GoogleAccountItem> _googleAccounts = new();
    // Detected on a full state refresh only, not on every state message.
    private List<DetectedBrowserSource> _browserSources = new();

    private async Task HandleAccountRegisterAsync(JsonElement root)
    {
        var email = JsonSafe.Str(root, "email");
        var (ok, emailConfirmationPending, message) = await _account.RegisterAsync(email, JsonSafe.Str(root, "password"), JsonSafe.Str(root, "displayName"));
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action = "register", ok, emailConfirmationPending, email, message });
    }

    private async Task HandleAccountVerifyEmailAsync(JsonElement root)
    {
        var (ok, message) = await _account.VerifyEmailCodeAsync(JsonSafe.Str(root, "email"), JsonSafe.Str(root, "code"));
        PostAccountResult("verifyEmail", ok, message);
        // As after login: the backup is pulled, and a missing one is not reported.
        if (ok && _autoSync)
            await HandleAccountSyncPullAsync(silentOnMissing: true);
    }

    private async Task HandleAccountResendVerificationAsync(JsonElement root)
    {
        var (ok, message) = await _account.ResendVerificationEmailAsync(JsonSafe.Str(root, "email"));
        PostAccountResult("resendVerification", ok, message);
    }

    private async Task HandleAccountSendPasswordResetAsync(JsonElement root)
    {
        var (ok, message) = await _account.SendPasswordResetAsync(JsonSafe.Str(root, "email"));
        PostAccountResult("sendPasswordReset", ok, message);
    }

    private async Task HandleAccountResetPasswordAsync(JsonElement root)
    {
        var (ok, message) = await _account.ResetPasswordWithCodeAsync(JsonSafe.Str(root, "email"), JsonSafe.Str(root, "code"), JsonSafe.Str(root, "newPassword"));
        PostAccountResult("resetPassword", ok, message);
    }

    private void PostAccountResult(string action, bool ok, string message)
    {
        SyncStateToChrome(false);
        PostToChrome(new { type = "accountResult", action, ok, message });
    }

    private void HandleCompleteOnboarding(JsonElement root)
    {
        _account.CompleteOnboarding(JsonSafe.Str(root, "usage"), JsonSafe.Str(root, "engine"), JsonSafe.Str(root, "priority"),
            JsonSafe.Str(root, "accountMode"), JsonSafe.Bool(root, "skipped"));
        // Not awaited: the survey leaves in the background and stays queued if it fails.
        _ = _account.FlushPendingSurveysIfConfiguredAsync();
        SyncStateToChrome(false);
    }

    /// <summary>
    /// At start, with the cloud configured: the signed-in account's remote session is refreshed
    /// (taking the server's display name) and surveys left queued are sent, then the state follows.
    /// </summary>
    private async Task RefreshCloudAtStartAsync()
    {
        if (!SupabaseConfig.IsConfigured) return;
        await _account.RefreshSessionIfNeededAsync();
        await _account.FlushPendingSurveysIfConfiguredAsync();
        SyncStateToChrome(false);
    }

    // ---------------- Google accounts -----------------

    private async Task HandleGoogleAccountAddAsync(string label, string email)
    {
        // Google numbers sessions in sign-in order, so the new one takes the slot after the highest.
        int slot = _googleAccounts.Count == 0 ? 0 : _googleAccounts.Max(a => a.AuthUser) + 1;
        email = email.Trim();
        _googleAccounts.Add(new GoogleAccountItem
        {
            Id = $"ga-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{slot}",
            Label = string.IsNullOrWhiteSpace(label) ? email : label.Trim(),
            Email = email,
            AuthUser = slot
        });
        SaveJson(DataFile("google-accounts.json"), _googleAccounts);
        await OpenInNewTabAsync("https://accounts.google.com/AddSession" + (email.Length > 0 ? "?Email=" + Uri.EscapeDataString(email) : ""));
    }

    private void HandleGoogleAccountRemove(string id)
    {
        if (_googleAccounts.RemoveAll(a => a.Id == id) == 0) return;
        SaveJson(DataFile("google-accounts.json"), _googleAccounts);
        SyncStateToChrome(false);
    }

    private Task HandleGoogleOpenServiceAsync(string service, int authUser) => OpenInNewTabAsync(service switch
    {
        "mail" => $"https://mail.google.com/mail/u/{authUser}/",
        "drive" => $"https://drive.google.com/drive/u/{authUser}/",
        "calendar" => $"https://calendar.google.com/calendar/u/{authUser}/",
        "youtube" => $"https://www.youtube.com/?authuser={authUser}",
        "account" => $"https://myaccount.google.com/?authuser={authUser}",
        _ => $"https://www.google.com/?authuser={authUser}"
    });

    // ---------------- Bookmarks from other browsers -----------------

    /// <summary>"html" picks a Netscape bookmark file; any other id is a detected browser.</summary>
    private void HandleImportBrowserBookmarks(string sourceId)
    {
        List<(string name, string url)> items;
        if (sourceId == "html")
        {
            using var dialog = new OpenFileDialog { Title = "Yer imi dosyasını seçin (HTML)", Filter = "HTML yer imleri (*.html;*.htm)|*.html;*.htm|Tüm dosyalar (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            items = BrowserImporter.ImportFromHtmlFile(dialog.FileName);
        }
        else
        {
            var source = BrowserImporter.DetectInstalledBrowsers().FirstOrDefault(s => s.Id == sourceId);
            if (source == null)
            {
                PostToChrome(new { type = "notify", message = "Bu tarayıcının yer imleri bulunamadı." });
                return;
            }
            items = BrowserImporter.ImportFromSource(source);
        }
        // A URL already bookmarked, in any letter case, is skipped; so is a repeat within the file.
        var known = new HashSet<string>(_bookmarks.Select(b => b.Url), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var (name, url) in items)
        {
            if (!known.Add(url)) continue;
            _bookmarks.Add(new BookmarkItem { Id = $"bm-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{added++}", Title = name, Url = url });
        }
        SaveBookmarks();
        SyncStateToChrome(false);
        PostToChrome(new { type = "notify", message = $"{added} yer imi içe aktarıldı." });
    }
}
