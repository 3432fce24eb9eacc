using System.Text.Json;
using MythrilBrowser.Stubs;

namespace MythrilBrowser.Tests;

/// <summary>Account screens, onboarding, Google accounts and bookmark import, through web messages.</summary>
public sealed class AccountHandlerTests : IDisposable
{
    private const string Email = "ada@example.com";
    private readonly string _codes = Path.Combine(AccountServiceTests.NewDir(), "codes.txt");
    private SupabaseStandIn? _server;

    private void StartCloud()
    {
        _server = new SupabaseStandIn(0, "k", 3600, _codes);
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_URL", $"http://127.0.0.1:{_server.Port}");
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_KEY", "k");
    }

    /// <summary>
    /// _server is null when StartCloud was never called, so only a started server is disposed.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_URL", null);
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_KEY", null);
        _server?.Dispose();
    }

    /// <summary>
    /// Takes the second space-separated field of the file's last line, so a line "a b c" gives "b".
    /// Read right after a send or resend, this is the newest code.
    /// </summary>
    private string LastCode => File.ReadAllLines(_codes).Last().Split(' ')[1];

    /// <summary>
    /// Waits until a result for this action has been posted, then returns the newest one for it.
    /// </summary>
    private static JsonElement Result(Browser b, string action)
    {
        Browser.Until(() => b.Posted("accountResult").Any(r => r.GetProperty("action").GetString() == action));
        return b.Posted("accountResult").Last(r => r.GetProperty("action").GetString() == action);
    }

    [Fact]
    public void RegisterWaitsForCode_VerifySignsInAndAutoSyncPushesWhenNoBackup_ThenResetPassword()
    {
        StartCloud();
        using var b = new Browser();
        // Auto sync is switched on first so that the sign-in after verification triggers the sync
        // push checked below.
        b.Send(new { type = "settingsChanged", settings = new { autoSync = true } });
        // The password "weak" must be refused, while "Abcdefgh12" below is accepted.
        b.Send(new { type = "accountRegister", email = Email, password = "weak" });
        Assert.False(Result(b, "register").GetProperty("ok").GetBoolean());
        b.Send(new { type = "accountRegister", email = Email, password = "Abcdefgh12", displayName = "Ada" });
        var reg = Result(b, "register");
        // Registration succeeds but leaves the account signed out until the emailed code is
        // verified.
        Assert.True(reg.GetProperty("ok").GetBoolean() && reg.GetProperty("emailConfirmationPending").GetBoolean());
        Assert.False(b.State.GetProperty("account").GetProperty("signedIn").GetBoolean());

        b.Send(new { type = "accountResendVerification", email = Email });
        Assert.True(Result(b, "resendVerification").GetProperty("ok").GetBoolean());
        // LastCode now reads the code from the resend, which is the newest line in the file.
        b.Send(new { type = "accountVerifyEmail", email = Email, code = LastCode });
        Assert.True(Result(b, "verifyEmail").GetProperty("ok").GetBoolean());
        Assert.True(b.State.GetProperty("account").GetProperty("signedIn").GetBoolean());
        // The cloud holds no backup yet: the silent pull queues a push of the local state.
        Assert.True(Result(b, "syncPush").GetProperty("ok").GetBoolean());

        b.Send(new { type = "accountSendPasswordReset", email = Email });
        Assert.True(Result(b, "sendPasswordReset").GetProperty("ok").GetBoolean());
        b.Send(new { type = "accountResetPassword", email = Email, code = LastCode, newPassword = "Newpass1234" });
        Assert.True(Result(b, "resetPassword").GetProperty("ok").GetBoolean());

        // With the cloud off the name changes here only and the survey stays queued: the next
        // start refreshes the session, taking the server's name, and sends the survey.
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_KEY", null);
        b.Send(new { type = "accountUpdateProfile", displayName = "Yerel" });
        b.Send(new { type = "completeOnboarding", usage = "dev", engine = "gecko", priority = "privacy", accountMode = "account" });
        b.Dispose();
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_KEY", "k");
        using var again = new Browser(dataRoot: b.DataRoot);
        Browser.Until(() => _server!.Onboarding.Count == 1 && again.State.GetProperty("account").GetProperty("displayName").GetString() == "Ada");
    }

    [Fact]
    public void CompleteOnboarding_SendsTheSurveyToTheCloud()
    {
        StartCloud();
        using var b = new Browser();
        // The survey goes out even in guest mode, and p_mode carries the accountMode value.
        b.Send(new { type = "completeOnboarding", usage = "media", engine = "webkit", priority = "low_ram", accountMode = "guest" });
        Assert.True(b.State.GetProperty("account").GetProperty("onboardingCompleted").GetBoolean());
        Browser.Until(() => _server!.Onboarding.Count == 1);
        Assert.Equal("guest", _server!.Onboarding[0]["p_mode"]!.GetValue<string>());
    }

    [Fact]
    public void GoogleAccounts_TakeTheNextSlot_OpenServicesForIt_AndAreRestored()
    {
        string root;
        // root is kept outside the using block so that a second Browser can reopen the saved data
        // after this one is disposed.
        using (var b = new Browser())
        {
            root = b.DataRoot;
            b.Send(new { type = "googleAccountAdd", label = "İş", email = "a+b@x.com" });
            // The email is escaped into the query: + becomes %2B and @ becomes %40.
            Assert.Equal("https://accounts.google.com/AddSession?Email=a%2Bb%40x.com", b.Active.Url);
            b.Send(new { type = "googleAccountAdd", label = "Ev" });
            // Without an email, the AddSession URL has no query.
            Assert.Equal("https://accounts.google.com/AddSession", b.Active.Url);
            b.Send(new { type = "googleAccountRemove", id = b.State.GetProperty("googleAccounts")[0].GetProperty("id").GetString() });
            b.Send(new { type = "googleAccountAdd", label = "Okul" });
            // Slots are read in list order: the kept account first, then the new one.
            Assert.Equal(new[] { 1, 2 }, b.State.GetProperty("googleAccounts").EnumerateArray().Select(a => a.GetProperty("authUser").GetInt32()));
            b.Send(new { type = "googleOpenService", service = "mail", authUser = 2 });
            // Mail takes the slot in its path, while maps takes it as an authuser query on the
            // Google home page.
            Assert.Equal("https://mail.google.com/mail/u/2/", b.Active.Url);
            b.Send(new { type = "googleOpenService", service = "maps", authUser = 1 });
            Assert.Equal("https://www.google.com/?authuser=1", b.Active.Url);
        }
        using var again = new Browser(dataRoot: root);
        again.Send(new { type = "ready" });
        Assert.Equal(new[] { "Ev", "Okul" }, again.State.GetProperty("googleAccounts").EnumerateArray().Select(a => a.GetProperty("label").GetString()));
    }

    [Fact]
    public void ImportBookmarks_FromDetectedChromeAndFromHtmlFile_SkipsKnownUrls()
    {
        using var b = new Browser();
        // A Chrome profile is faked under the data root, and the next ready is expected to list it
        // first among the sources.
        string chrome = Path.Combine(b.DataRoot, "Google", "Chrome", "User Data", "Default");
        Directory.CreateDirectory(chrome);
        File.WriteAllText(Path.Combine(chrome, "Bookmarks"), """
            {"roots":{"bar":{"children":[{"type":"url","name":"A","url":"https://a.org/"},{"type":"url","name":"B","url":"https://b.org/"}]}}}
            """);
        b.Send(new { type = "toggleBookmark", url = "https://A.ORG/", title = "a" });
        b.Send(new { type = "ready" });
        Assert.Equal("chrome", b.State.GetProperty("browserSources")[0].GetProperty("id").GetString());
        b.Send(new { type = "importBrowserBookmarks", sourceId = "chrome" });
        Assert.Equal("1 yer imi içe aktarıldı.", b.LastNotify);
        // No opera profile was created, so the not-found notice is expected.
        b.Send(new { type = "importBrowserBookmarks", sourceId = "opera" });
        Assert.Equal("Bu tarayıcının yer imleri bulunamadı.", b.LastNotify);

        string html = Path.Combine(b.DataRoot, "yerimleri.html");
        // b.org is already known and the two c.org URLs match each other ignoring case, so again
        // only one bookmark is imported.
        File.WriteAllText(html, """<DT><A HREF="https://b.org/">B</A><DT><A HREF="https://c.org/">C</A><DT><A HREF="https://C.org/">C2</A>""");
        // The answer is set up before the send so that it is waiting when the dialog whose title
        // contains "Yer imi dosyas" opens.
        var answer = Browser.AnswerDialog("Yer imi dosyas", html);
        b.Send(new { type = "importBrowserBookmarks", sourceId = "html" });
        answer.Wait();
        // The count of 4 tells this notice apart from the identical notice posted earlier for the
        // Chrome import.
        Browser.Until(() => b.LastNotify == "1 yer imi içe aktarıldı." && b.Posted("notify").Count == 4);
        Assert.Equal(new[] { "https://a.org/", "https://b.org/", "https://c.org/" },
            b.Get<List<BookmarkItem>>("_bookmarks").Select(x => x.Url.ToLowerInvariant()));
        // The imported bookmark must also have been written to bookmarks.json in DataDir.
        Assert.Contains("https://c.org/", File.ReadAllText(Path.Combine(b.DataDir, "bookmarks.json")));
    }
}
