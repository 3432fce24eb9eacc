/*
 * Keeps the browser's account state in one encrypted vault file and works with the optional
 * Supabase cloud backend. The vault holds local account records, the active user id, the remote
 * session, the onboarding flag and queued survey answers. The constructor loads it, and every
 * method that changes state writes the whole store back through Save. When
 * SupabaseConfig.IsConfigured is true, the remote result decides each action (sign-up, sign-in,
 * verify, reset) and the local record is updated as a cache. Remote calls that report a missing
 * session get one TryRefreshRemoteSessionAsync attempt and then a single retry.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MythrilBrowser
{
    internal sealed class AccountService
    {
        /// <summary>
        /// Main vault file inside the data directory; Load also tries the same path with ".bak"
        /// appended as a fallback.
        /// </summary>
        private readonly string _vaultPath;
        /// <summary>
        /// The whole persisted state; Load replaces it with the deserialized copy, and it stays a
        /// fresh default store if no vault could be read.
        /// </summary>
        private AccountVaultStore _store = new();
        /// <summary>
        /// TOTP secret between BeginTotpSetup and ConfirmTotpSetup; it lives only in memory, so it
        /// is never written to the vault and is lost on restart or Logout.
        /// </summary>
        private string _pendingTotpSecret = "";
        private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        public AccountService(string dataDir)
        {
            // Only the path is built here, so the data directory must already be usable when Load
            // and Save touch it.
            _vaultPath = Path.Combine(dataDir, "account-vault.dat");
            // Loading in the constructor means every public member sees the stored state from the
            // first call.
            Load();
        }

        /// <summary>
        /// Null becomes empty and fails the match; the input is trimmed, so callers that already
        /// lower-cased the email get the same result.
        /// </summary>
        private static bool IsValidEmail(string email) => EmailRegex.IsMatch((email ?? "").Trim());

        public bool OnboardingCompleted => _store.OnboardingCompleted;
        /// <summary>
        /// Requires both a non-empty ActiveUserId and a matching record, so an id left pointing at
        /// a removed account reads as signed out.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(_store.ActiveUserId) && GetActiveAccount() != null;
        public LocalAccountRecord? GetActiveAccount() => _store.Accounts.FirstOrDefault(a => a.UserId == _store.ActiveUserId);

        /// <summary>
        /// Anonymous object for the UI; with no active account every field falls back to an empty
        /// or zero value, and cloudSignedIn depends only on a remote access token being present.
        /// </summary>
        public object GetPublicState()
        {
            var acc = GetActiveAccount();
            return new
            {
                onboardingCompleted = _store.OnboardingCompleted,
                signedIn = acc != null,
                email = acc?.Email ?? "",
                displayName = acc?.DisplayName ?? "",
                twoFactorEnabled = acc?.TwoFactorEnabled ?? false,
                recoveryCodesRemaining = acc?.RecoveryCodeHashes?.Count ?? 0,
                createdAt = acc?.CreatedAtUtc ?? 0,
                lastSyncUtc = acc?.LastSyncUtc ?? 0,
                syncCount = acc?.SyncCount ?? 0,
                cloudSignedIn = _store.RemoteSession != null && !string.IsNullOrEmpty(_store.RemoteSession.AccessToken),
                cloudConfigured = SupabaseConfig.IsConfigured,
                cloudMode = SupabaseConfig.IsConfigured ? "Supabase Bulut + Yerel Kasa" : "Yerel şifreli kasa"
            };
        }

        public async Task FlushPendingSurveysIfConfiguredAsync()
        {
            // Returns without saving when cloud is off or nothing is queued, so in local-only mode
            // the surveys stay in the vault.
            if (!SupabaseConfig.IsConfigured || _store.PendingAnonymousSurveys.Count == 0) return;
            var remaining = new List<Dictionary<string, string>>();
            foreach (var item in _store.PendingAnonymousSurveys)
            {
                // Each queued survey is sent separately; any key missing from the dictionary is
                // sent with the shown default, e.g. no "engine" key sends "gecko".
                var ok = await SupabaseClient.SubmitAnonymousOnboardingAsync(
                    item.GetValueOrDefault("usage", "daily"),
                    item.GetValueOrDefault("engine", "gecko"),
                    item.GetValueOrDefault("priority", "low_ram"),
                    item.GetValueOrDefault("account_mode", "guest"));
                // Surveys the server rejected are kept for a later flush, and sent ones are
                // dropped when the list is replaced.
                if (!ok) remaining.Add(item);
            }
            _store.PendingAnonymousSurveys = remaining;
            Save();
        }

        /// <summary>
        /// Tries a refresh whenever an active account exists and cloud is configured; token expiry
        /// is not checked here, and false comes back when no refresh token is stored.
        /// </summary>
        public async Task<bool> RefreshSessionIfNeededAsync()
        {
            var acc = GetActiveAccount();
            if (acc == null || !SupabaseConfig.IsConfigured) return false;
            var ok = await TryRefreshRemoteSessionAsync(acc.Email);
            if (ok)
            {
                // Sunucudan gelen görünen adı yerele eşitle (cihazlar arası tutarlılık).
                var remoteName = (_store.RemoteSession?.DisplayName ?? "").Trim();
                if (!string.IsNullOrEmpty(remoteName) && remoteName != acc.DisplayName)
                {
                    // Same 40-character cap as RegisterAsync and UpdateProfileAsync, so a
                    // 55-character remote name is stored as its first 40 characters.
                    acc.DisplayName = remoteName.Length > 40 ? remoteName[..40] : remoteName;
                    Save();
                }
            }
            return ok;
        }

        /// <summary>
        /// Onboarding is marked complete on every path, including skip and invalid answers; only
        /// the survey is conditional.
        /// </summary>
        public void CompleteOnboarding(string usage, string engine, string priority, string mode, bool skipped)
        {
            _store.OnboardingCompleted = true;
            if (!skipped)
            {
                var usages = new HashSet<string> { "daily", "dev", "media", "study" };
                var engines = new HashSet<string> { "gecko", "chromium", "webkit" };
                var priorities = new HashSet<string> { "low_ram", "custom_theme", "privacy", "extensions" };
                var modes = new HashSet<string> { "guest", "account" };
                // All four answers must be in the allowed sets before anything is queued; e.g.
                // engine "blink" or mode "" queues nothing.
                if (usages.Contains(usage) && engines.Contains(engine) && priorities.Contains(priority) && modes.Contains(mode))
                {
                    // Queued here and sent later by FlushPendingSurveysIfConfiguredAsync, which
                    // reads these exact keys.
                    _store.PendingAnonymousSurveys.Add(new Dictionary<string, string>
                    {
                        ["usage"] = usage, ["engine"] = engine, ["priority"] = priority, ["account_mode"] = mode
                    });
                }
            }
            Save();
        }

        public async Task<(bool ok, bool emailConfirmationPending, string message)> RegisterAsync(string email, string password, string displayName = "")
        {
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm))
                return (false, false, "Geçerli bir e-posta adresi girin.");
            // Strength is checked locally before any network call, so weak passwords never reach
            // the server.
            var (strong, strongMessage) = SecurityVault.ValidatePasswordStrength(password);
            if (!strong) return (false, false, strongMessage);
            var cleanName = (displayName ?? "").Trim();
            if (cleanName.Length > 40) cleanName = cleanName[..40];
            // The duplicate-email check applies only in local-only mode; with cloud configured the
            // server decides and an existing local record is reused below.
            if (!SupabaseConfig.IsConfigured && _store.Accounts.Any(a => a.Email == norm))
                return (false, false, "Bu e-posta adresiyle kayıtlı bir Mythril hesabı zaten var.");

            // Local-only accounts keep this random GUID; in cloud mode it is replaced by the
            // server's user id when the session carries one.
            var userId = Guid.NewGuid().ToString();
            var emailConfirmationPending = false;
            var msg = "Mythril hesabı oluşturuldu (PBKDF2-SHA256 + DPAPI korumalı).";

            if (SupabaseConfig.IsConfigured)
            {
                // displayName=cleanName sunucuya meta olarak gönderiliyor ki e-posta doğrulama e-postası içindeki
                // {{ .Data.display_name }} şablonu gerçek isimle dolsun (boş gelmesin).
                var (remoteOk, remoteSession, remotePending, remoteMsg) = await SupabaseClient.SignUpAsync(norm, password, cleanName);
                if (!remoteOk) return (false, false, remoteMsg);
                emailConfirmationPending = remotePending;
                msg = remoteMsg;
                if (!string.IsNullOrEmpty(remoteSession?.UserId)) userId = remoteSession!.UserId;
                // A remote session is stored only when sign-up returned one and no confirmation is
                // pending.
                if (!remotePending && remoteSession != null) _store.RemoteSession = remoteSession;
            }

            // A matching local record is updated in place rather than duplicated, so registering
            // again with the same email overwrites its id and password hash.
            var acc = _store.Accounts.FirstOrDefault(a => a.Email == norm);
            if (acc == null)
            {
                acc = new LocalAccountRecord
                {
                    UserId = userId,
                    Email = norm,
                    DisplayName = cleanName,
                    PasswordHash = SecurityVault.HashPassword(password),
                    CreatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                _store.Accounts.Add(acc);
            }
            else
            {
                acc.UserId = userId;
                acc.PasswordHash = SecurityVault.HashPassword(password);
                if (!string.IsNullOrEmpty(cleanName)) acc.DisplayName = cleanName;
            }

            // İşlem e-posta onayı isterse oturum açılmaz; kullanıcı doğrulamadan dashboard'a alınmaz.
            if (!emailConfirmationPending) _store.ActiveUserId = acc.UserId;
            // Onboarding counts as done even while email confirmation is pending.
            _store.OnboardingCompleted = true;
            Save();
            return (true, emailConfirmationPending, msg);
        }

        // E-posta ile gelen kodu doğrula (kayıt onayı "signup", şifre sıfırlama "recovery"). Başarılıysa oturum açılır.
        public async Task<(bool ok, string message)> VerifyEmailCodeAsync(string email, string code)
        {
            // Calls the server without checking SupabaseConfig.IsConfigured, so the result depends
            // on SupabaseClient in local-only mode.
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm)) return (false, "Geçerli bir e-posta adresi girin.");
            var (ok, session, msg) = await SupabaseClient.VerifyEmailOtpAsync(norm, code);
            if (!ok || session == null) return (false, msg);

            _store.RemoteSession = session;
            // Falls back to a random GUID when the session carries no user id, so a local record
            // can still be created and made active.
            var userId = string.IsNullOrEmpty(session.UserId) ? Guid.NewGuid().ToString() : session.UserId;
            var name = (session.DisplayName ?? "").Trim();
            if (name.Length > 40) name = name[..40];
            var acc = _store.Accounts.FirstOrDefault(a => a.Email == norm);
            if (acc == null)
            {
                // Records created through code verification have no PasswordHash, so
                // VerifyOwnerCredentialAsync skips the local hash check for them and relies on
                // TOTP or the server.
                acc = new LocalAccountRecord { UserId = userId, Email = norm, DisplayName = name, CreatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                _store.Accounts.Add(acc);
            }
            else
            {
                acc.UserId = userId;
                // A server name only fills an empty local name and never overwrites one the user
                // already set.
                if (!string.IsNullOrEmpty(name) && string.IsNullOrEmpty(acc.DisplayName)) acc.DisplayName = name;
            }
            _store.ActiveUserId = acc.UserId;
            _store.OnboardingCompleted = true;
            Save();
            return (true, msg);
        }

        // Doğrulama e-postasını tekrar gönder (e-posta onayı gerektiren hesaplar için).
        public async Task<(bool ok, string message)> ResendVerificationEmailAsync(string email)
        {
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm)) return (false, "Geçerli bir e-posta adresi girin.");
            // Only the email format is checked locally; success and message come straight from the
            // server.
            return await SupabaseClient.ResendSignupEmailAsync(norm);
        }

        // Şifre sıfırlama bağlantısı/kodu içeren e-postayı gönder.
        public async Task<(bool ok, string message)> SendPasswordResetAsync(string email)
        {
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm)) return (false, "Geçerli bir e-posta adresi girin.");
            return await SupabaseClient.SendPasswordResetAsync(norm);
        }

        // Kurtarma e-postasındaki kodla hesap şifresini yeniden belirler.
        // Başarılıysa yerel önbellek de güncellenir; böylece oturum açmadan şifre değişmiş olsa bile eski önbellek
        // bayatlamaz. Oturum açıkken de çalışır (önbellek yedeği olarak devreye girer).
        public async Task<(bool ok, string message)> ResetPasswordWithCodeAsync(string email, string code, string newPassword)
        {
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm)) return (false, "Geçerli bir e-posta adresi girin.");
            // Strength is checked before the code is sent, so a weak new password does not use up
            // the server-side code.
            var (strong, strongMessage) = SecurityVault.ValidatePasswordStrength(newPassword);
            if (!strong) return (false, strongMessage);
            var (ok, msg) = await SupabaseClient.ResetPasswordWithCodeAsync(norm, code, newPassword);
            if (ok)
            {
                // The local cache changes only if a record for this email already exists; none is
                // created here.
                var acc = _store.Accounts.FirstOrDefault(a => a.Email == norm);
                if (acc != null)
                {
                    acc.PasswordHash = SecurityVault.HashPassword(newPassword);
                    acc.FailedAttempts = 0;
                    // Başarılı şifre sıfırlaması, kasa/hız sınırına takılı kalmış yanlış-şifre kilidini de temizler.
                    // Aksi halde kullanıcı şifresini sıfırlasa bile hesap kilit süresi boyunca açılmaz.
                    acc.LockoutUntilUtc = 0;
                    Save();
                }
            }
            return (ok, msg);
        }

        /// <summary>
        /// Order: format checks, local lockout, then either remote sign-in (cloud) or local hash
        /// check (local-only), then the 2FA step, then success bookkeeping.
        /// </summary>
        public async Task<(bool ok, bool requiresTwoFactor, bool emailNotConfirmed, string message)> LoginAsync(string email, string password, string totpOrRecoveryCode)
        {
            var norm = (email ?? "").Trim().ToLowerInvariant();
            if (!IsValidEmail(norm)) return (false, false, false, "Geçerli bir e-posta adresi girin.");
            if (string.IsNullOrEmpty(password)) return (false, false, false, "Şifrenizi girin.");

            var acc = _store.Accounts.FirstOrDefault(a => a.Email == norm);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Lockout is checked before any remote call, so during a lockout the server is not
            // contacted; an email with no local record is never locked out here.
            if (acc != null && acc.LockoutUntilUtc > now)
            {
                // Wait is reported in whole seconds, e.g. LockoutUntilUtc 1000 and now 970 gives
                // 30.
                var wait = acc.LockoutUntilUtc - now;
                return (false, false, false, $"Çok fazla hatalı deneme. {wait} saniye sonra tekrar deneyin.");
            }

            if (SupabaseConfig.IsConfigured)
            {
                var (remoteOk, remoteSession, emailNotConfirmed, remoteMsg) = await SupabaseClient.SignInWithPasswordAsync(norm, password ?? "");
                if (!remoteOk)
                {
                    // A rejected sign-in counts toward lockout, except when the server says the
                    // email is unconfirmed, which is not a wrong password.
                    if (acc != null && !emailNotConfirmed) RegisterFailedAttempt(acc, now);
                    return (false, false, emailNotConfirmed, remoteMsg);
                }
                _store.RemoteSession = remoteSession;
                var displayName = (remoteSession?.DisplayName ?? "").Trim();
                if (displayName.Length > 40) displayName = displayName[..40];
                // A successful cloud sign-in on a new device creates the local record, caching a
                // hash of the password just accepted by the server.
                if (acc == null && remoteSession != null)
                {
                    acc = new LocalAccountRecord
                    {
                        UserId = string.IsNullOrEmpty(remoteSession.UserId) ? Guid.NewGuid().ToString() : remoteSession.UserId,
                        Email = norm,
                        DisplayName = displayName,
                        PasswordHash = SecurityVault.HashPassword(password ?? ""),
                        CreatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    };
                    _store.Accounts.Add(acc);
                }
                else if (acc != null)
                {
                    if (remoteSession != null && !string.IsNullOrEmpty(remoteSession.UserId)) acc.UserId = remoteSession.UserId;
                    // The cached hash is refreshed on each cloud sign-in, so a password changed
                    // elsewhere also updates the local cache.
                    acc.PasswordHash = SecurityVault.HashPassword(password ?? "");
                    if (!string.IsNullOrEmpty(displayName) && string.IsNullOrEmpty(acc.DisplayName)) acc.DisplayName = displayName;
                }
            }
            // Reached with no record when local-only mode has no account for this email, or cloud
            // sign-in returned no session; no attempt is counted since there is no record to count
            // on.
            if (acc == null) return (false, false, false, "E-posta adresi veya şifre hatalı.");

            if (!SupabaseConfig.IsConfigured)
            {
                // In local-only mode this hash check is the only password check; in cloud mode the
                // server's answer replaced it.
                if (!SecurityVault.VerifyPassword(password ?? "", acc.PasswordHash))
                {
                    RegisterFailedAttempt(acc, now);
                    return (false, false, false, "E-posta adresi veya şifre hatalı.");
                }
            }

            if (acc.TwoFactorEnabled)
            {
                // An empty code returns requiresTwoFactor=true without counting a failed attempt,
                // so the UI can prompt for the second factor.
                if (string.IsNullOrWhiteSpace(totpOrRecoveryCode)) return (false, true, false, "2FA doğrulama kodu (veya tek kullanımlık kurtarma kodu) girin.");
                var totp = SecurityVault.VerifyTotp(acc.TotpSecret, totpOrRecoveryCode);
                var consumedRecovery = false;
                if (!totp)
                {
                    // Recovery codes are stored only as hashes, so the entered code is hashed and
                    // looked up in the list.
                    var rh = SecurityVault.HashRecoveryCode(totpOrRecoveryCode);
                    var idx = acc.RecoveryCodeHashes.IndexOf(rh);
                    // The matched hash is removed so each recovery code works once; the removal is
                    // written by the Save on the success path below.
                    if (idx >= 0) { consumedRecovery = true; acc.RecoveryCodeHashes.RemoveAt(idx); }
                }
                if (!totp && !consumedRecovery)
                {
                    // Wrong 2FA codes count toward the same lockout as wrong passwords.
                    RegisterFailedAttempt(acc, now);
                    return (false, true, false, "2FA veya kurtarma kodu geçersiz.");
                }
            }

            // Success clears both the counter and any lockout, so the next failure starts again at
            // one.
            acc.FailedAttempts = 0;
            acc.LockoutUntilUtc = 0;
            _store.ActiveUserId = acc.UserId;
            _store.OnboardingCompleted = true;
            Save();
            // Falls back to the email when no display name is set.
            var name = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Email : acc.DisplayName;
            return (true, false, false, $"Hoş geldiniz, {name}.");
        }

        public async Task<(bool ok, string message)> UpdateProfileAsync(string displayName)
        {
            var acc = GetActiveAccount();
            // Profile changes need an active account; the local name is saved before any cloud
            // call, so a cloud failure still leaves the new name stored.
            if (acc == null) return (false, "Profil güncellemek için önce oturum açın.");
            var cleanName = (displayName ?? "").Trim();
            // An empty or whitespace name is allowed and clears the display name.
            if (cleanName.Length > 40) cleanName = cleanName[..40];
            acc.DisplayName = cleanName;
            Save();

            if (SupabaseConfig.IsConfigured && _store.RemoteSession != null && !string.IsNullOrEmpty(_store.RemoteSession.AccessToken))
            {
                var (remoteOk, missingSession, remoteMsg) = await SupabaseClient.UpdateUserMetadataAsync(_store.RemoteSession.AccessToken, cleanName);
                // One refresh and one retry only when the server reports a missing session; any
                // other failure is not retried.
                if (missingSession && await TryRefreshRemoteSessionAsync(acc.Email))
                    (remoteOk, _, remoteMsg) = await SupabaseClient.UpdateUserMetadataAsync(_store.RemoteSession.AccessToken, cleanName);
                // A cloud failure still returns ok=true, because the local change has already been
                // saved; the message carries the cloud warning.
                if (!remoteOk)
                    return (true, "Görünen ad yerel olarak kaydedildi (bulut uyarısı: " + remoteMsg + ").");
                return (true, "Profil adı güncellendi ve buluta eşitlendi.");
            }
            return (true, "Profil adı güncellendi.");
        }

        /// <summary>
        /// Accepts the cached password hash first, then a current TOTP code when allowTotp is set,
        /// then a live server sign-in; the first that passes wins.
        /// </summary>
        private async Task<bool> VerifyOwnerCredentialAsync(LocalAccountRecord acc, string? credential, bool allowTotp)
        {
            var value = credential ?? "";
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Records without a PasswordHash skip straight to the TOTP and server checks.
            if (!string.IsNullOrEmpty(acc.PasswordHash) && SecurityVault.VerifyPassword(value, acc.PasswordHash)) return true;
            if (allowTotp && acc.TwoFactorEnabled && SecurityVault.VerifyTotp(acc.TotpSecret, value)) return true;

            // Sunucu şifresi oturum açmadan değişmiş olabilir; Auth'a göre doğrula, başarılıysa önbelleği güncelle.
            if (SupabaseConfig.IsConfigured)
            {
                var (ok, session, _, _) = await SupabaseClient.SignInWithPasswordAsync(acc.Email, value);
                if (ok && session != null)
                {
                    // A successful server sign-in replaces the stored remote session and caches
                    // the new hash, so the next check passes locally.
                    _store.RemoteSession = session;
                    acc.PasswordHash = SecurityVault.HashPassword(value);
                    Save();
                    return true;
                }
            }
            return false;
        }

        public async Task<(bool ok, string message)> ChangePasswordAsync(string? currentPassword, string? newPassword)
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, "Şifre değiştirmek için önce oturum açın.");
            // Checks run from cheapest to costliest: presence, same-as-current, strength, then
            // owner verification, which may call the server.
            if (string.IsNullOrEmpty(currentPassword)) return (false, "Mevcut şifrenizi girin.");
            if (currentPassword == newPassword) return (false, "Yeni şifreniz mevcut şifrenizden farklı olmalıdır.");
            var (strong, strongMessage) = SecurityVault.ValidatePasswordStrength(newPassword);
            if (!strong) return (false, strongMessage);
            // TOTP is not accepted here; changing the password needs the current password itself.
            if (!await VerifyOwnerCredentialAsync(acc, currentPassword, false)) return (false, "Mevcut şifreniz doğrulanamadı.");

            if (SupabaseConfig.IsConfigured)
            {
                // With cloud configured but no access token, a refresh is tried first; if no token
                // results, only the local hash is changed below.
                if (_store.RemoteSession == null || string.IsNullOrEmpty(_store.RemoteSession.AccessToken)) await TryRefreshRemoteSessionAsync(acc.Email);
                if (_store.RemoteSession != null && !string.IsNullOrEmpty(_store.RemoteSession.AccessToken))
                {
                    var (ok, missingSession, resMsg) = await SupabaseClient.UpdateUserPasswordAsync(_store.RemoteSession.AccessToken, newPassword);
                    if (missingSession && await TryRefreshRemoteSessionAsync(acc.Email))
                        (ok, _, resMsg) = await SupabaseClient.UpdateUserPasswordAsync(_store.RemoteSession.AccessToken, newPassword);
                    // A server rejection stops here, so the local hash is not changed and stays
                    // matched to the server.
                    if (!ok) return (false, resMsg);
                }
            }
            acc.PasswordHash = SecurityVault.HashPassword(newPassword!);
            Save();
            return (true, "Hesap şifreniz güvenli biçimde güncellendi.");
        }

        public void Logout()
        {
            // The token is read before the session is cleared so the server sign-out can still use
            // it.
            var token = _store.RemoteSession?.AccessToken;
            _store.ActiveUserId = "";
            _store.RemoteSession = null;
            // Drops any half-finished 2FA setup, so it cannot be confirmed after the next sign-in.
            _pendingTotpSecret = "";
            Save();
            // The sign-out request is started without being awaited; local state is already
            // cleared and saved whatever the server does.
            if (!string.IsNullOrEmpty(token)) _ = SupabaseClient.SignOutAsync(token);
        }

        public (bool ok, string secret, string otpauthUri, string message) BeginTotpSetup()
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, "", "", "2FA için önce Mythril hesabına giriş yapın.");
            // Calling again replaces the pending secret, so an authenticator added with the
            // earlier secret will no longer confirm.
            _pendingTotpSecret = SecurityVault.GenerateTotpSecretBase32();
            var uri = SecurityVault.BuildTotpUri(acc.Email, _pendingTotpSecret);
            return (true, _pendingTotpSecret, uri, "QR kodu tarayın veya anahtarı ekleyin, ardından 6 haneli kodu girin.");
        }

        public (bool ok, List<string> recoveryCodes, string message) ConfirmTotpSetup(string code)
        {
            var acc = GetActiveAccount();
            // ConfirmTotpSetup needs a prior BeginTotpSetup in this same process with the same
            // account active.
            if (acc == null || string.IsNullOrEmpty(_pendingTotpSecret)) return (false, new List<string>(), "Aktif 2FA kurulumu bulunamadı.");
            // Proving one current code against the pending secret shows the authenticator was set
            // up before 2FA is switched on.
            if (!SecurityVault.VerifyTotp(_pendingTotpSecret, code)) return (false, new List<string>(), "6 haneli doğrulama kodu eşleşmedi. Saat senkronizasyonunu kontrol edin.");

            var recoveryRaw = SecurityVault.GenerateRecoveryCodes();
            acc.TotpSecret = _pendingTotpSecret;
            acc.TwoFactorEnabled = true;
            // Only hashes are stored; the plain codes in recoveryRaw are returned to the caller
            // once and cannot be read back from the vault.
            acc.RecoveryCodeHashes = recoveryRaw.Select(SecurityVault.HashRecoveryCode).ToList();
            _pendingTotpSecret = "";
            Save();
            return (true, recoveryRaw, "2FA (TOTP) etkinleştirildi. 8 kurtarma kodunuzu güvenli bir yerde saklayın.");
        }

        public async Task<(bool ok, List<string> recoveryCodes, string message)> RegenerateRecoveryCodesAsync(string? credential)
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, new List<string>(), "Oturum açık değil.");
            // Requires 2FA to be on, then owner verification by password or current TOTP code.
            if (!acc.TwoFactorEnabled) return (false, new List<string>(), "Kurtarma kodu yenilemek için önce 2FA etkin olmalıdır.");
            if (!await VerifyOwnerCredentialAsync(acc, credential, true)) return (false, new List<string>(), "Şifre veya 6 haneli 2FA kodu doğrulanamadı.");

            var recoveryRaw = SecurityVault.GenerateRecoveryCodes();
            // The whole list is replaced, so every earlier recovery code, used or not, stops
            // working.
            acc.RecoveryCodeHashes = recoveryRaw.Select(SecurityVault.HashRecoveryCode).ToList();
            Save();
            return (true, recoveryRaw, "8 yeni kurtarma kodu üretildi. Eski kodlar geçersiz kılındı.");
        }

        public async Task<(bool ok, string message)> DisableTotpAsync(string? credential)
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, "Oturum açık değil.");
            // 2FA need not be enabled here; the call then only clears the already-empty TOTP
            // fields after the credential check.
            if (!await VerifyOwnerCredentialAsync(acc, credential, true)) return (false, "Mevcut şifre veya 6 haneli 2FA kodu doğrulanamadı.");

            acc.TwoFactorEnabled = false;
            acc.TotpSecret = "";
            acc.RecoveryCodeHashes.Clear();
            Save();
            return (true, "İki adımlı doğrulama (2FA) devre dışı bırakıldı.");
        }

        private async Task<bool> TryRefreshRemoteSessionAsync(string fallbackEmail)
        {
            var refreshToken = _store.RemoteSession?.RefreshToken;
            // Needs a refresh token from an earlier stored session; after Logout the session is
            // null, so this returns false without a network call.
            if (string.IsNullOrWhiteSpace(refreshToken)) return false;
            var (ok, session) = await SupabaseClient.RefreshSessionAsync(refreshToken, fallbackEmail);
            if (!ok || session == null) return false;
            _store.RemoteSession = session;
            // Saved at once so the refreshed tokens survive a restart even if the calling
            // operation fails later.
            Save();
            return true;
        }

        public async Task<(bool ok, string message)> PushAccountPayloadAsync(string settingsJson, string extensionsJson, string themeJson)
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, "Önce Mythril hesabına giriş yapın.");

            // The payload is stored locally and SyncCount increments before any cloud call, so
            // both count attempts, not confirmed uploads.
            acc.SavedSettingsJson = settingsJson;
            acc.SavedExtensionsJson = extensionsJson;
            acc.SavedThemeJson = themeJson;
            acc.LastSyncUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            acc.SyncCount++;
            Save();

            if (SupabaseConfig.IsConfigured && _store.RemoteSession != null && !string.IsNullOrEmpty(_store.RemoteSession.AccessToken))
            {
                var (remoteOk, missingSession, remoteMsg) = await SupabaseClient.UpsertUserProfileAsync(
                    _store.RemoteSession.AccessToken, _store.RemoteSession.UserId,
                    settingsJson, extensionsJson, themeJson);
                // Same single refresh-and-retry as UpdateProfileAsync, using the stored session's
                // user id as the profile key.
                if (missingSession && await TryRefreshRemoteSessionAsync(acc.Email))
                    (remoteOk, _, remoteMsg) = await SupabaseClient.UpsertUserProfileAsync(
                        _store.RemoteSession.AccessToken, _store.RemoteSession.UserId,
                        settingsJson, extensionsJson, themeJson);

                // As with profile updates, cloud failure still returns ok=true because the local
                // vault holds the data.
                if (!remoteOk)
                    return (true, "Yerel kasaya kaydedildi (bulut uyarısı: " + remoteMsg + ").");
                return (true, "Ayarlar, eklentiler ve tema bulut hesabınıza kaydedildi.");
            }

            return (true, "Ayarlar, eklentiler ve tema yerel kasaya şifreli olarak kaydedildi.");
        }

        public async Task<(bool ok, string? settingsJson, string? extensionsJson, string? themeJson, string message)> PullAccountPayloadAsync()
        {
            var acc = GetActiveAccount();
            if (acc == null) return (false, null, null, null, "Önce Mythril hesabına giriş yapın.");

            // The cloud copy is preferred; any remote failure, or having no access token, falls
            // through to the locally cached copy.
            if (SupabaseConfig.IsConfigured && _store.RemoteSession != null && !string.IsNullOrEmpty(_store.RemoteSession.AccessToken))
            {
                var (remoteOk, missingSession, remoteSettings, remoteExt, remoteTheme, remoteMsg) = await SupabaseClient.FetchUserProfileAsync(_store.RemoteSession.AccessToken, _store.RemoteSession.UserId);
                if (missingSession && await TryRefreshRemoteSessionAsync(acc.Email))
                    (remoteOk, _, remoteSettings, remoteExt, remoteTheme, remoteMsg) = await SupabaseClient.FetchUserProfileAsync(_store.RemoteSession.AccessToken, _store.RemoteSession.UserId);

                if (remoteOk)
                {
                    // A successful fetch overwrites all three local copies, even with null values,
                    // and updates LastSyncUtc but not SyncCount.
                    acc.SavedSettingsJson = remoteSettings;
                    acc.SavedExtensionsJson = remoteExt;
                    acc.SavedThemeJson = remoteTheme;
                    acc.LastSyncUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    Save();
                    return (true, remoteSettings, remoteExt, remoteTheme, remoteMsg);
                }
            }

            // Fails only when all three cached parts are null; any single saved part is enough to
            // return ok=true.
            if (acc.SavedSettingsJson == null && acc.SavedThemeJson == null && acc.SavedExtensionsJson == null)
                return (false, null, null, null, "Hesapta henüz kayıtlı profil yedeği yok.");

            return (true, acc.SavedSettingsJson, acc.SavedExtensionsJson, acc.SavedThemeJson, "Hesaptaki ayarlar, eklentiler ve tema geri yüklendi.");
        }

        /// <summary>
        /// Failures one to four only increment the counter; from the fifth, lockout is 30 s per
        /// failure past four, capped at 300: 5→30 s, 6→60 s, 14→300 s, 15→300 s.
        /// </summary>
        private void RegisterFailedAttempt(LocalAccountRecord acc, long now)
        {
            acc.FailedAttempts++;
            if (acc.FailedAttempts >= 5)
            {
                var delay = Math.Min(300, 30 * (acc.FailedAttempts - 4));
                acc.LockoutUntilUtc = now + delay;
            }
            // Saved immediately so the counter and lockout survive a restart.
            Save();
        }

        private void Load()
        {
            // The main file is tried first and the ".bak" copy only when the main one is missing,
            // unreadable or deserializes to null; the first success wins.
            foreach (var candidate in new[] { _vaultPath, _vaultPath + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var raw = File.ReadAllBytes(candidate);
                    // Reverses SecurityVault.ProtectLocalBytes from Save; a file protected some
                    // other way throws here and is logged, and the loop moves on.
                    var plain = SecurityVault.UnprotectLocalBytes(raw);
                    var parsed = JsonSerializer.Deserialize<AccountVaultStore>(Encoding.UTF8.GetString(plain));
                    if (parsed != null)
                    {
                        _store = parsed;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged; if both candidates fail, the default empty store
                    // from the field initializer stays in use.
                    MythrilLog.Warn("AccountVault", $"Vault load failed ({Path.GetFileName(candidate)})", ex);
                }
            }
        }

        /// <summary>
        /// Serializes and protects the whole store on every call, so each change is written as a
        /// complete snapshot, not a partial update.
        /// </summary>
        private void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_store);
                var bytes = SecurityVault.ProtectLocalBytes(Encoding.UTF8.GetBytes(json));
                AtomicStorage.WriteBytes(_vaultPath, bytes);
            }
            catch (Exception ex)
            {
                // Save failures are logged and swallowed, so callers report success even if the
                // vault was not written.
                MythrilLog.Error("AccountVault", "Vault save failed", ex);
            }
        }
    }
}
