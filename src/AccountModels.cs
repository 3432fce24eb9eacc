/*
 * Holds the data shapes behind local and cloud accounts. The vault file stores one
 * AccountVaultStore, which holds every LocalAccountRecord with its credentials, lockout and
 * two-factor fields and saved settings, together with the active user, the onboarding flag, queued
 * surveys and the SupabaseSession of the signed-in remote user. SupabaseConfig decides whether the
 * cloud is used at all.
 */
namespace MythrilBrowser
{
    /// <summary>Supabase project settings; a run points them at a service with environment variables.</summary>
    internal static class SupabaseConfig
    {
        /// <summary>
        /// Each property reads its variable again on every access, so nothing is cached, and an
        /// unset variable gives an empty string rather than null.
        /// </summary>
        public static string Url => Environment.GetEnvironmentVariable("MYTHRIL_SUPABASE_URL") ?? "";
        public static string PublishableKey => Environment.GetEnvironmentVariable("MYTHRIL_SUPABASE_KEY") ?? "";
        /// <summary>
        /// Both values must be non-blank. A key without a URL, or whitespace in either, counts as
        /// not configured, and the start-up cloud refresh then returns at once.
        /// </summary>
        public static bool IsConfigured => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(PublishableKey);
    }

    internal sealed class SupabaseSession
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    internal sealed class LocalAccountRecord
    {
        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public long CreatedAtUtc { get; set; }
        public int FailedAttempts { get; set; }
        public long LockoutUntilUtc { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string TotpSecret { get; set; } = "";
        public List<string> RecoveryCodeHashes { get; set; } = new();
        public string? SavedSettingsJson { get; set; }
        public string? SavedExtensionsJson { get; set; }
        public string? SavedThemeJson { get; set; }
        public long LastSyncUtc { get; set; }
        public int SyncCount { get; set; }
    }

    /// <summary>What the encrypted account vault file holds.</summary>
    internal sealed class AccountVaultStore
    {
        public List<LocalAccountRecord> Accounts { get; set; } = new();
        public string ActiveUserId { get; set; } = "";
        public bool OnboardingCompleted { get; set; }
        public List<Dictionary<string, string>> PendingAnonymousSurveys { get; set; } = new();
        public SupabaseSession? RemoteSession { get; set; }
    }
}
