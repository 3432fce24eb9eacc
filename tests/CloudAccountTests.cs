/*
 * Runs AccountService end to end against a SupabaseStandIn HTTP server on a loopback port, with
 * each test's files under its own temp folder. Start creates that folder, starts the server so it
 * writes every mailed code to codes.txt, and sets the URL and key environment variables before
 * building the service. SignedIn builds on Start by registering the fixed address and confirming
 * it with the newest mailed code. Codes reads the mailed codes back and Vault decrypts
 * account-vault.dat to inspect what the service persisted. Dispose clears the variables, stops the
 * server and deletes the folder.
 */
using System.Text;
using System.Text.Json;
using MythrilBrowser.Stubs;

// The cloud is configured through process-wide environment variables, which the other test
// classes expect to be unset: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MythrilBrowser.Tests;

/// <summary>AccountService as the window calls it, against the Supabase stand-in on a free port.</summary>
public sealed class CloudAccountTests : IDisposable
{
    private const string Key = "test-key", Email = "ada@example.com", Pw = "Abcdefgh12", NewPw = "Newpass1234";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh GUID-named folder
    /// and vault.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mythril-cloud-" + Guid.NewGuid().ToString("N"));
    private SupabaseStandIn? _server;

    /// <summary>
    /// tokenLifetime is handed to the server. The refresh test passes 1 and then waits 1200 ms
    /// before each call, so it is read as seconds.
    /// </summary>
    private AccountService Start(int tokenLifetime = 3600)
    {
        Directory.CreateDirectory(_dir);
        // Port 0 lets the server take any free port, which is read back through Port.
        _server = new SupabaseStandIn(0, Key, tokenLifetime, Path.Combine(_dir, "codes.txt"));
        // The variables are set before the service is constructed, so it already sees this
        // server's URL and key.
        SetCloud($"http://127.0.0.1:{_server.Port}", Key);
        return new AccountService(_dir);
    }

    private static void SetCloud(string? url, string? key)
    {
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_URL", url);
        Environment.SetEnvironmentVariable("MYTHRIL_SUPABASE_KEY", key);
    }

    public void Dispose()
    {
        SetCloud(null, null);
        _server?.Dispose();
        // Deletion is best effort, so a file still held open cannot fail the test during cleanup.
        try { Directory.Delete(_dir, true); } catch { /*ignored*/ }
    }

    /// <summary>
    /// Each line of codes.txt is "email code", in the order the codes were mailed, so Last() is the
    /// newest. The trailing space in the prefix stops one address from matching another that merely
    /// starts with it.
    /// </summary>
    private string[] Codes(string email) => File.ReadAllLines(Path.Combine(_dir, "codes.txt"))
        .Where(l => l.StartsWith(email + " ")).Select(l => l.Split(' ')[1]).ToArray();

    /// <summary>
    /// The vault file is protected bytes. It is unprotected first, then decoded as UTF-8 JSON.
    /// </summary>
    private AccountVaultStore Vault() => JsonSerializer.Deserialize<AccountVaultStore>(Encoding.UTF8.GetString(
        SecurityVault.UnprotectLocalBytes(File.ReadAllBytes(Path.Combine(_dir, "account-vault.dat")))))!;

    private async Task<AccountService> SignedIn(int tokenLifetime = 3600)
    {
        var svc = Start(tokenLifetime);
        await svc.RegisterAsync(Email, Pw, "Ada");
        Assert.True((await svc.VerifyEmailCodeAsync(Email, Codes(Email).Last())).ok);
        return svc;
    }

    [Fact]
    public async Task RegisterWaitsForMailedCodeThenVerifySignsInAndLogoutEndsRemoteSession()
    {
        var svc = Start();
        var reg = await svc.RegisterAsync(Email, Pw, "Ada");
        // Registration leaves the account pending, not signed in, until the mailed code is
        // verified.
        Assert.True(reg.ok && reg.emailConfirmationPending);
        Assert.False(svc.IsSignedIn);

        Assert.True((await svc.ResendVerificationEmailAsync(Email)).ok);
        var codes = Codes(Email);
        // There are two codes: one from RegisterAsync and one from the resend.
        Assert.Equal(2, codes.Length);
        // The resent code replaces the first one: ExtractError's otp_expired branch.
        Assert.Equal("Doğrulama kodu geçersiz veya süresi dolmuş. Yeni kod isteyebilirsiniz.",
            (await svc.VerifyEmailCodeAsync(Email, codes[0])).message);
        Assert.True((await svc.VerifyEmailCodeAsync(Email, codes[1])).ok);
        Assert.True(svc.IsSignedIn);
        Assert.Equal("Ada", svc.GetActiveAccount()!.DisplayName);

        // A confirmed address signing up again gets a user with no identities.
        Assert.Equal("Bu e-posta adresiyle kayıtlı bir Mythril hesabı zaten var. Giriş yapmayı deneyin.",
            (await svc.RegisterAsync(Email, Pw)).message);

        // The remote session is read from the vault before Logout, so its tokens can be probed
        // after the local sign-out.
        var session = Vault().RemoteSession!;
        svc.Logout();
        Assert.False(svc.IsSignedIn);
        // The remote sign-out is not awaited by Logout.
        bool ended = false;
        // This polls for up to 50 × 100 ms = 5 s, until a call made with the old access token
        // reports an expired session.
        for (int i = 0; i < 50 && !ended; i++)
        {
            await Task.Delay(100);
            ended = (await SupabaseClient.UpdateUserMetadataAsync(session.AccessToken, "Ada")).SessionExpired;
        }
        Assert.True(ended);
        // The old refresh token must also be rejected, which shows the server ended the whole
        // session.
        Assert.False((await SupabaseClient.RefreshSessionAsync(session.RefreshToken, Email)).Success);
    }

    [Fact]
    public async Task LoginCountsWrongPasswordsNotUnconfirmedMailAndResetClearsLockout()
    {
        var svc = await SignedIn();
        // A second account is registered but never verified.
        await svc.RegisterAsync("new@example.com", Pw);
        var unconfirmed = await svc.LoginAsync("new@example.com", Pw, "");
        Assert.True(unconfirmed.emailNotConfirmed);
        // ExtractError's email_not_confirmed branch.
        Assert.Equal("E-posta adresiniz henüz doğrulanmadı. Gelen kutunuzdaki 6 haneli kodla doğrulayın.", unconfirmed.message);
        for (int i = 0; i < 5; i++)
            Assert.False((await svc.LoginAsync(Email, "Wrongpass99", "")).ok);
        var vault = Vault();
        // The unconfirmed login above did not add to that account's failure count.
        Assert.Equal(0, vault.Accounts.Single(a => a.Email == "new@example.com").FailedAttempts);
        var locked = vault.Accounts.Single(a => a.Email == Email);
        Assert.Equal(5, locked.FailedAttempts);
        // Five wrong passwords set a lockout time, which is stored as a positive value.
        Assert.True(locked.LockoutUntilUtc > 0);

        Assert.True((await svc.SendPasswordResetAsync(Email)).ok);
        Assert.True((await svc.ResetPasswordWithCodeAsync(Email, Codes(Email).Last(), NewPw)).ok);
        var reset = Vault().Accounts.Single(a => a.Email == Email);
        Assert.True(SecurityVault.VerifyPassword(NewPw, reset.PasswordHash));
        // A successful reset zeroes both the failure count and the lockout.
        Assert.Equal((0, 0L), (reset.FailedAttempts, reset.LockoutUntilUtc));
        Assert.True((await svc.LoginAsync(Email, NewPw, "")).ok);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndCallRetriedThenOtherDevicePullsBackup()
    {
        // Tokens live one second here, so every call below meets an expired token.
        var svc = await SignedIn(tokenLifetime: 1);
        var steps = new (Func<Task<(bool ok, string message)>> call, string expected)[]
        {
            (() => svc.UpdateProfileAsync("Ada L"), "Profil adı güncellendi ve buluta eşitlendi."),
            (() => svc.ChangePasswordAsync(Pw, NewPw), "Hesap şifreniz güvenli biçimde güncellendi."),
            (() => svc.PushAccountPayloadAsync("{\"zoom\":1.5}", "[\"ext\"]", "{\"accent\":\"red\"}"),
                "Ayarlar, eklentiler ve tema bulut hesabınıza kaydedildi."),
        };
        foreach (var (call, expected) in steps)
        {
            // The token is read before the 1200 ms wait. The later NotEqual shows that the call
            // refreshed the session and stored new tokens before it succeeded.
            var token = Vault().RemoteSession!.AccessToken;
            await Task.Delay(1200);
            Assert.Equal(expected, (await call()).message);
            Assert.NotEqual(token, Vault().RemoteSession!.AccessToken);
        }

        // Another device: the server holds the new password and name, and the pull brings the row.
        var other = new AccountService(Path.Combine(_dir, "other"));
        Assert.Equal("Hoş geldiniz, Ada L.", (await other.LoginAsync(Email, NewPw, "")).message);
        var pull = await other.PullAccountPayloadAsync();
        Assert.Equal(("{\"zoom\":1.5}", "[\"ext\"]", "{\"accent\":\"red\"}", "Buluttaki ayarlar, eklentiler ve tema geri yüklendi."),
            (pull.settingsJson, pull.extensionsJson, pull.themeJson, pull.message));
    }

    [Fact]
    public async Task PullWithNoCloudRowFallsBackToLocalCopy()
    {
        var svc = await SignedIn();
        // With the URL unset and the key left in place, this push stays local, so the server holds
        // no row for the pull below to return.
        SetCloud(null, Key);
        await svc.PushAccountPayloadAsync("{\"zoom\":2}", "[]", "{}");
        SetCloud($"http://127.0.0.1:{_server!.Port}", Key);
        var pull = await svc.PullAccountPayloadAsync();
        // The fallback is told apart from a cloud restore only by its message.
        Assert.Equal(("{\"zoom\":2}", "Hesaptaki ayarlar, eklentiler ve tema geri yüklendi."), (pull.settingsJson, pull.message));
    }

    [Fact]
    public async Task OnboardingAnswersFlushToRpcAndStayQueuedWhenItFails()
    {
        var svc = Start();
        // The answers are queued in the vault until a flush reaches the server.
        svc.CompleteOnboarding("dev", "chromium", "privacy", "account", false);
        // A wrong key makes the flush fail, and the entry must stay queued.
        SetCloud($"http://127.0.0.1:{_server!.Port}", "wrong-key");
        await svc.FlushPendingSurveysIfConfiguredAsync();
        Assert.Single(Vault().PendingAnonymousSurveys);

        SetCloud($"http://127.0.0.1:{_server.Port}", Key);
        await svc.FlushPendingSurveysIfConfiguredAsync();
        Assert.Empty(Vault().PendingAnonymousSurveys);
        // The server recorded exactly one call. Its parameters include p_platform, which the
        // service adds to the four answers given.
        Assert.Equal("{\"p_usage\":\"dev\",\"p_engine\":\"chromium\",\"p_priority\":\"privacy\",\"p_mode\":\"account\",\"p_platform\":\"windows\"}",
            Assert.Single(_server.Onboarding).ToJsonString());
    }
}
