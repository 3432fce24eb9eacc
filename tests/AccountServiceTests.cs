/*
 * Exercises AccountService against a fresh temporary folder per test. It covers registration
 * rules, login lockout, the TOTP two-factor lifecycle with one-use recovery codes, password and
 * profile changes that survive a new instance, fallback when the vault file is damaged, and
 * filtering of onboarding answers. Most tests start from RegisteredAsync, which leaves the service
 * signed in. Async calls run strictly in sequence because each step relies on state the previous
 * one stored. TOTP codes are produced with SecurityVault's own Base32 and TOTP helpers, so they
 * match what the service checks.
 */
using System.Text;

namespace MythrilBrowser.Tests;

public class AccountServiceTests
{
    /// <summary>
    /// Passes the strength rules that the shorter and the lower-case-only passwords in the
    /// registration test fail, so every test can register with it.
    /// </summary>
    private const string Password = "Guclu-Sifre1";

    /// <summary>
    /// Each call creates a folder whose name ends in a new GUID in "N" format (32 hex digits, no
    /// dashes), so no two tests or Browser instances share vault or profile files.
    /// </summary>
    internal static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mythril-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The counter is whole 30-second steps since the Unix epoch; at Unix time 1000000005, for
    /// example, 1000000005 / 30 gives step 33333333, and the decoded secret plus that step yields
    /// the code.
    /// </summary>
    private static string CurrentCode(string secret) =>
        SecurityVault.ComputeTotp(SecurityVault.DecodeBase32(secret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);

    private static async Task<AccountService> RegisteredAsync(string dir)
    {
        var account = new AccountService(dir);
        Assert.True((await account.RegisterAsync("User@Example.com ", Password, "Ada")).ok);
        return account;
    }

    [Fact]
    public async Task Register_ChecksEmailStrengthAndDuplicates()
    {
        var account = new AccountService(NewDir());
        // Each rejected attempt breaks one rule on its own: an input with no email shape, a
        // too-short password, and a password with no upper-case letter.
        Assert.False((await account.RegisterAsync("not-an-email", Password)).ok);
        Assert.False((await account.RegisterAsync("a@b.co", "kisa1A")).ok);
        Assert.False((await account.RegisterAsync("a@b.co", "sadecekucukharf1")).ok);
        // Without two-factor set up, registration is not pending and signs the user in at once.
        var (ok, pending, _) = await account.RegisterAsync("A@b.co", Password, "Ada");
        Assert.True(ok);
        Assert.False(pending);
        Assert.True(account.IsSignedIn);
        Assert.False((await account.RegisterAsync("a@b.co", Password)).ok);
    }

    [Fact]
    public async Task Login_WrongPasswordCountsAndFifthFailureLocks()
    {
        var account = await RegisteredAsync(NewDir());
        account.Logout();
        Assert.False(account.IsSignedIn);
        // Five wrong passwords in a row are followed by the correct one, which still fails with
        // the lockout message, so the lock is checked before the password.
        for (int i = 0; i < 5; i++)
        {
            Assert.False((await account.LoginAsync("user@example.com", "Yanlis-Sifre1", "")).ok);
        }
        var locked = await account.LoginAsync("user@example.com", Password, "");
        Assert.False(locked.ok);
        Assert.Contains("saniye", locked.message);
    }

    [Fact]
    public async Task TwoFactor_SetupLoginRecoveryRegenerateAndDisable()
    {
        var account = await RegisteredAsync(NewDir());
        // The secret returned here only takes effect once ConfirmTotpSetup accepts a code computed
        // from it, and that confirmation hands back eight recovery codes.
        var (began, secret, uri, _) = account.BeginTotpSetup();
        Assert.True(began);
        Assert.StartsWith("otpauth://totp/", uri);
        var (confirmed, codes, _) = account.ConfirmTotpSetup(CurrentCode(secret));
        Assert.True(confirmed);
        Assert.Equal(8, codes.Count);

        account.Logout();
        // With TOTP on, a right password and an empty code do not sign in but set
        // requiresTwoFactor.
        var ask = await account.LoginAsync("user@example.com", Password, "");
        Assert.True(ask.requiresTwoFactor);
        Assert.True((await account.LoginAsync("user@example.com", Password, CurrentCode(secret))).ok);
        account.Logout();
        // A recovery code works in place of the TOTP code and is used up: the same code then
        // fails, while the next unused one still signs in.
        Assert.True((await account.LoginAsync("user@example.com", Password, codes[0])).ok);
        account.Logout();
        Assert.False((await account.LoginAsync("user@example.com", Password, codes[0])).ok);
        Assert.True((await account.LoginAsync("user@example.com", Password, codes[1])).ok);

        // Regeneration needs the current password. The new set replaces the old one entirely, so
        // the still-unused codes[2] is refused afterwards.
        Assert.False((await account.RegenerateRecoveryCodesAsync("Yanlis-Sifre1")).ok);
        var regenerated = await account.RegenerateRecoveryCodesAsync(Password);
        Assert.True(regenerated.ok);
        account.Logout();
        Assert.False((await account.LoginAsync("user@example.com", Password, codes[2])).ok);
        Assert.True((await account.LoginAsync("user@example.com", Password, regenerated.recoveryCodes[0])).ok);

        // Disabling takes a current TOTP code while signed in, after which a password-only login
        // succeeds again.
        Assert.True((await account.DisableTotpAsync(CurrentCode(secret))).ok);
        account.Logout();
        Assert.True((await account.LoginAsync("user@example.com", Password, "")).ok);
    }

    [Fact]
    public async Task PasswordNameAndBackup_AreKeptInTheVault()
    {
        string dir = NewDir();
        var account = await RegisteredAsync(dir);
        // A wrong current password is rejected, and so is a new password equal to the old one.
        Assert.False((await account.ChangePasswordAsync("Yanlis-Sifre1", "Yeni-Sifre22")).ok);
        Assert.False((await account.ChangePasswordAsync(Password, Password)).ok);
        Assert.True((await account.ChangePasswordAsync(Password, "Yeni-Sifre22")).ok);
        Assert.True((await account.UpdateProfileAsync("  Grace  ")).ok);
        // Nothing has been pushed yet, so the pull fails. After the push, a new instance reads the
        // theme JSON back.
        Assert.False((await account.PullAccountPayloadAsync()).ok);
        Assert.True((await account.PushAccountPayloadAsync("{\"a\":1}", "{}", "{\"t\":2}")).ok);

        // A second service on the same folder starts signed in with the trimmed name "Grace", the
        // pushed payload and only the new password.
        var reread = new AccountService(dir);
        Assert.Equal("Grace", reread.GetActiveAccount()!.DisplayName);
        var pulled = await reread.PullAccountPayloadAsync();
        Assert.True(pulled.ok);
        Assert.Equal("{\"t\":2}", pulled.themeJson);
        reread.Logout();
        Assert.False((await reread.LoginAsync("user@example.com", Password, "")).ok);
        Assert.True((await reread.LoginAsync("user@example.com", "Yeni-Sifre22", "")).ok);
    }

    [Fact]
    public async Task Load_FallsBackToBackupWhenVaultIsDamaged()
    {
        string dir = NewDir();
        var account = await RegisteredAsync(dir);
        await account.UpdateProfileAsync("Grace");
        // Overwrites the vault with text that cannot be unprotected. The new instance still loads
        // the signed-in account, so loading falls back to the backup written by the earlier saves.
        File.WriteAllText(Path.Combine(dir, "account-vault.dat"), "bozuk");
        var reread = new AccountService(dir);
        Assert.True(reread.IsSignedIn);
        Assert.Equal("user@example.com", reread.GetActiveAccount()!.Email);
    }

    [Fact]
    public void Onboarding_QueuesOnlyValidAnswers()
    {
        string dir = NewDir();
        var account = new AccountService(dir);
        // Only the first call's answers are stored. The later calls each carry a value the test
        // expects to be refused ("gaming" or "webkit"), and neither value reaches the vault.
        account.CompleteOnboarding("daily", "gecko", "privacy", "guest", false);
        account.CompleteOnboarding("gaming", "gecko", "privacy", "guest", false);
        account.CompleteOnboarding("dev", "webkit", "low_ram", "account", true);
        Assert.True(account.OnboardingCompleted);
        // Reads the vault file raw and removes its local protection to inspect the JSON the
        // service wrote.
        string json = Encoding.UTF8.GetString(SecurityVault.UnprotectLocalBytes(File.ReadAllBytes(Path.Combine(dir, "account-vault.dat"))));
        Assert.Contains("\"usage\":\"daily\"", json);
        Assert.DoesNotContain("gaming", json);
        Assert.DoesNotContain("webkit", json);
    }
}
