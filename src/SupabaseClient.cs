/*
 * Wraps Supabase Auth and REST endpoints in static async methods that return tuples of success
 * flags and a user-facing message instead of throwing. Each network call builds its request with
 * BuildRequest, which attaches the publishable key and an optional bearer token. It then sends the
 * request through SendSafeAsync, which turns transport failures into status 0 with a JSON error
 * body. Successful auth responses become a SupabaseSession through ParseSession. Failure bodies go
 * through ExtractRawError and ExtractError, which map server codes or message text to localized
 * messages. Every public method checks SupabaseConfig.IsConfigured first and returns early without
 * any network call.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MythrilBrowser;

/// <summary>Supabase Auth ve REST çağrıları için hafif istemci.</summary>
internal static class SupabaseClient
{
    /// <summary>
    /// One HttpClient is shared by every request. Hitting the 15-second timeout raises an
    /// exception, which SendSafeAsync converts into a network_error result like any other transport
    /// failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// relativePath must begin with '/' because it is appended directly to the base URL. Trailing
    /// slashes are trimmed from the base, so a base ending in "/" joined with "/auth/v1/signup"
    /// gives a single slash.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpMethod method, string relativePath, string? accessToken = null, string? jsonBody = null)
    {
        string baseUrl = SupabaseConfig.Url.TrimEnd('/');
        var req = new HttpRequestMessage(method, baseUrl + relativePath);
        // The apikey header goes on every request, including anonymous ones. The bearer header
        // below is the only thing that identifies a signed-in user.
        req.Headers.Add("apikey", SupabaseConfig.PublishableKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A null, empty or whitespace token leaves the request without an Authorization header, so
        // the caller is identified only by the apikey.
        if (!string.IsNullOrWhiteSpace(accessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Content is attached only when a body is given, so GET requests such as the profile fetch
        // carry none.
        if (jsonBody != null)
            req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>Ağ hatalarını fırlatmadan (code, body) olarak döndürür.</summary>
    private static async Task<(int code, string body)> SendSafeAsync(HttpRequestMessage req)
    {
        try
        {
            // The body is read whatever the status, so non-2xx responses still hand their error
            // JSON to ExtractError.
            using var resp = await Http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            // Status 0 cannot collide with a real HTTP status, so IsSuccess rejects it and the 401
            // checks never fire for it. The error_code "network_error" is what ExtractError tests
            // first to pick the connection message.
            return (0, JsonSerializer.Serialize(new { error_description = ex.Message, error_code = "network_error" }));
        }
    }

    /// <summary>
    /// Only 2xx counts as success; the synthetic 0 from SendSafeAsync is a failure.
    /// </summary>
    private static bool IsSuccess(int code) => code >= 200 && code < 300;

    /// <summary>
    /// Success can be true while RequiresConfirmation is also true; that happens when the response
    /// carries no access token. In that case the caller should collect the emailed code and pass it
    /// to VerifyEmailOtpAsync.
    /// </summary>
    public static async Task<(bool Success, SupabaseSession? Session, bool RequiresConfirmation, string Message)> SignUpAsync(string email, string password, string displayName = "")
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, null, false, "Supabase yapılandırılmadı.");

        // The name is trimmed and then capped at 40 UTF-16 characters, so a 45-character name
        // keeps its first 40. UpdateUserMetadataAsync applies the same limit.
        string cleanName = (displayName ?? "").Trim();
        if (cleanName.Length > 40)
            cleanName = cleanName[..40];

        // The metadata object under "data" is sent only when a name remains after trimming;
        // otherwise the body holds just email and password.
        object signupBody = string.IsNullOrEmpty(cleanName)
            ? new { email, password }
            : new
            {
                email,
                password,
                data = new { display_name = cleanName },
            };

        string body = JsonSerializer.Serialize(signupBody);

        using var req = BuildRequest(HttpMethod.Post, "/auth/v1/signup", jsonBody: body);
        // Any non-2xx status, including 0 from a network failure, returns at once with the sign-up
        // fallback message.
        var (code, json) = await SendSafeAsync(req);
        if (!IsSuccess(code))
            return (false, null, false, ExtractError(json, "Hesap oluşturulamadı. Bilgilerinizi kontrol edip tekrar deneyin."));

        // ParseSession never throws; if the JSON is unreadable it yields a session carrying only
        // the email.
        SupabaseSession session = ParseSession(json, email);
        // When the response metadata has no display name, the locally entered one is kept so the
        // caller can still show it.
        if (!string.IsNullOrEmpty(cleanName) && string.IsNullOrEmpty(session.DisplayName))
            session.DisplayName = cleanName;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // The user object is read from a nested "user" property when the response holds a
            // session. Otherwise it is read from the root, which is where it sits when
            // confirmation is pending.
            JsonElement userEl = root.TryGetProperty("user", out JsonElement nested)
                                 && nested.ValueKind == JsonValueKind.Object
                ? nested
                : root;

            // An empty identities array together with no access token is treated as an address
            // that is already registered. The result is a failure even though the status was 2xx.
            // A missing or non-empty identities array falls through to the normal result.
            if (userEl.TryGetProperty("identities", out JsonElement identitiesEl)
                && identitiesEl.ValueKind == JsonValueKind.Array
                && identitiesEl.GetArrayLength() == 0
                && string.IsNullOrEmpty(session.AccessToken))
            {
                return (false, null, false,
                    "Bu e-posta adresiyle kayıtlı bir Mythril hesabı zaten var. Giriş yapmayı deneyin.");
            }
        }
        catch
        {
        }

        // The confirmation requirement is inferred only from the absence of an access token in the
        // parsed session.
        bool needsConfirm = string.IsNullOrEmpty(session.AccessToken);
        string msg = needsConfirm
            ? "Hesap oluşturuldu. E-postanıza gelen 6 haneli doğrulama kodunu aşağıya girin."
            : "Mythril hesabı oluşturuldu ve oturum açıldı.";
        return (true, session, needsConfirm, msg);
    }

    public static async Task<(bool Success, SupabaseSession? Session, string Message)> VerifyEmailOtpAsync(string email, string code)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, null, "Supabase yapılandırılmadı.");

        // Only digits are kept, so "123 456" becomes "123456" and "12-34-5" becomes five digits
        // and is rejected. More than six digits passes this check and is sent unchanged.
        string cleaned = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (cleaned.Length < 6)
            return (false, null, "6 haneli doğrulama kodunu eksiksiz girin.");

        string lastJson = "";
        // The code is tried first as type "signup" and then as "email", and the first 2xx response
        // wins. One code can therefore cost two requests.
        foreach (string type in new[] { "signup", "email" })
        {
            string body = JsonSerializer.Serialize(new { email, token = cleaned, type });
            using var req = BuildRequest(HttpMethod.Post, "/auth/v1/verify", jsonBody: body);
            var (sc, json) = await SendSafeAsync(req);
            // Each failure overwrites lastJson, so the message reported after both attempts comes
            // from the "email" attempt.
            lastJson = json;
            if (IsSuccess(sc))
                return (true, ParseSession(json, email), "E-posta doğrulandı ve oturum açıldı.");
        }
        return (false, null, ExtractError(lastJson, "Doğrulama kodu geçersiz veya süresi dolmuş."));
    }

    public static async Task<(bool Success, string Message)> ResendSignupEmailAsync(string email)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, "Supabase yapılandırılmadı.");

        // The response body is used only on failure; a 2xx response yields a fixed message about a
        // new code.
        string body = JsonSerializer.Serialize(new { type = "signup", email });
        using var req = BuildRequest(HttpMethod.Post, "/auth/v1/resend", jsonBody: body);
        var (code, json) = await SendSafeAsync(req);
        return IsSuccess(code)
            ? (true, "Yeni 6 haneli doğrulama kodu e-postanıza gönderildi.")
            : (false, ExtractError(json, "Doğrulama e-postası gönderilemedi."));
    }

    public static async Task<(bool Success, string Message)> SendPasswordResetAsync(string email)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, "Supabase yapılandırılmadı.");

        // Only the email is posted, with no token. The 6-digit code mentioned in the success
        // message is what ResetPasswordWithCodeAsync consumes later.
        string body = JsonSerializer.Serialize(new { email });
        using var req = BuildRequest(HttpMethod.Post, "/auth/v1/recover", jsonBody: body);
        var (code, json) = await SendSafeAsync(req);
        return IsSuccess(code)
            ? (true, "6 haneli şifre sıfırlama kodu e-postanıza gönderildi.")
            : (false, ExtractError(json, "Şifre sıfırlama e-postası gönderilemedi."));
    }

    /// <summary>
    /// Works in two steps: it verifies the recovery code to obtain a session, then updates the
    /// password with that session's access token. That session is used only for the update and is
    /// never returned, so the user must sign in again afterwards.
    /// </summary>
    public static async Task<(bool Success, string Message)> ResetPasswordWithCodeAsync(string email, string code, string newPassword)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, "Supabase yapılandırılmadı.");

        string cleaned = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (cleaned.Length < 6)
            return (false, "6 haneli kurtarma kodunu eksiksiz girin.");

        string verifyBody = JsonSerializer.Serialize(new { email, token = cleaned, type = "recovery" });
        using var vReq = BuildRequest(HttpMethod.Post, "/auth/v1/verify", jsonBody: verifyBody);
        var (vCode, vJson) = await SendSafeAsync(vReq);
        if (!IsSuccess(vCode))
            return (false, ExtractError(vJson, "Kurtarma kodu geçersiz veya süresi dolmuş."));

        SupabaseSession session = ParseSession(vJson, email);
        // A 2xx verification without an access token stops here, so the password update is never
        // sent unauthenticated.
        if (string.IsNullOrEmpty(session.AccessToken))
            return (false, "Kurtarma oturumu açılamadı.");

        string updateBody = JsonSerializer.Serialize(new { password = newPassword });
        // Unlike UpdateUserPasswordAsync, a 401 from this update is not reported separately and
        // goes through ExtractError like any other failure.
        using var uReq = BuildRequest(HttpMethod.Put, "/auth/v1/user", session.AccessToken, updateBody);
        var (uCode, uJson) = await SendSafeAsync(uReq);
        return IsSuccess(uCode)
            ? (true, "Şifreniz güncellendi. Şimdi yeni şifrenizle giriş yapabilirsiniz.")
            : (false, ExtractError(uJson, "Şifre güncellenemedi."));
    }

    /// <summary>
    /// EmailNotConfirmed can be true only on failure, and lets the caller route the user to code
    /// entry instead of showing a plain error.
    /// </summary>
    public static async Task<(bool Success, SupabaseSession? Session, bool EmailNotConfirmed, string Message)> SignInWithPasswordAsync(string email, string password)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, null, false, "Supabase yapılandırılmadı.");

        string body = JsonSerializer.Serialize(new { email, password });
        using var req = BuildRequest(HttpMethod.Post, "/auth/v1/token?grant_type=password", jsonBody: body);
        var (code, json) = await SendSafeAsync(req);
        if (!IsSuccess(code))
        {
            // Reads the same failure body that ExtractError uses for the message, so the flag and
            // the message agree.
            bool unconfirmed = IsEmailNotConfirmedError(json);
            return (false, null, unconfirmed, ExtractError(json, "E-posta adresi veya şifre hatalı."));
        }
        return (true, ParseSession(json, email), false, "Mythril oturumu açıldı.");
    }

    public static async Task<(bool Success, bool SessionExpired, string Message)> UpdateUserPasswordAsync(string accessToken, string newPassword)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, false, "Supabase yapılandırılmadı.");

        string body = JsonSerializer.Serialize(new { password = newPassword });
        using var req = BuildRequest(HttpMethod.Put, "/auth/v1/user", accessToken, body);
        var (code, json) = await SendSafeAsync(req);
        // The 401 check comes before IsSuccess, so an expired token yields SessionExpired with a
        // fixed message rather than a mapped server error.
        if (code == 401)
            return (false, true, "Oturum süresi doldu.");
        return IsSuccess(code)
            ? (true, false, "Hesap şifreniz başarıyla güncellendi.")
            : (false, false, ExtractError(json, "Şifre güncellenemedi."));
    }

    public static async Task<(bool Success, bool SessionExpired, string Message)> UpdateUserMetadataAsync(string accessToken, string displayName)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, false, "Supabase yapılandırılmadı.");

        // An empty or whitespace name is not skipped; it is sent as an empty display_name.
        string name = (displayName ?? "").Trim();
        if (name.Length > 40)
            name = name[..40];

        string body = JsonSerializer.Serialize(new
        {
            data = new { display_name = name },
        });

        using var req = BuildRequest(HttpMethod.Put, "/auth/v1/user", accessToken, body);
        var (code, json) = await SendSafeAsync(req);
        if (code == 401)
            return (false, true, "Oturum süresi doldu.");
        return IsSuccess(code)
            ? (true, false, "Profil bilgileriniz güncellendi.")
            : (false, false, ExtractError(json, "Profil bilgileri güncellenemedi."));
    }

    /// <summary>
    /// Returns no message. Success additionally requires a non-empty access token in the parsed
    /// response, so a 2xx body that cannot be read gives false along with an email-only session.
    /// </summary>
    public static async Task<(bool Success, SupabaseSession? Session)> RefreshSessionAsync(string refreshToken, string fallbackEmail)
    {
        if (!SupabaseConfig.IsConfigured || string.IsNullOrWhiteSpace(refreshToken))
            return (false, null);

        string body = JsonSerializer.Serialize(new { refresh_token = refreshToken });
        using var req = BuildRequest(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token", jsonBody: body);
        var (code, json) = await SendSafeAsync(req);
        if (!IsSuccess(code))
            return (false, null);
        // fallbackEmail fills the session email when the response carries none.
        SupabaseSession session = ParseSession(json, fallbackEmail);
        return (!string.IsNullOrEmpty(session.AccessToken), session);
    }

    public static async Task SignOutAsync(string accessToken)
    {
        // There is nothing to revoke without a token, so the method returns without sending
        // anything.
        if (!SupabaseConfig.IsConfigured || string.IsNullOrWhiteSpace(accessToken))
            return;
        try
        {
            // The "{}" body makes the request carry JSON content. The result is ignored, and the
            // try also covers any exception from building the request.
            using var req = BuildRequest(HttpMethod.Post, "/auth/v1/logout", accessToken, "{}");
            await SendSafeAsync(req);
        }
        catch
        {
        }
    }

    /// <summary>Bulut profil yedeği — mythril_user_profiles tablosu.</summary>
    public static async Task<(bool Success, bool SessionExpired, string Message)> UpsertUserProfileAsync(string accessToken, string userId, string settingsJson, string extensionsJson, string themeJson)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, false, "Supabase yapılandırılmadı.");

        // Null or whitespace inputs are replaced with "{}" or "[]". A non-empty string must be
        // valid JSON: JsonNode.Parse throws otherwise, and that exception leaves this method. A
        // literal "null" parses to a JSON null column value.
        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["user_id"] = userId,
            ["settings_json"] = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(settingsJson) ? "{}" : settingsJson),
            ["extensions_json"] = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(extensionsJson) ? "[]" : extensionsJson),
            ["theme_json"] = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(themeJson) ? "{}" : themeJson),
            ["platform"] = "windows",
            ["updated_at"] = DateTime.UtcNow.ToString("O"),
        };

        // on_conflict=user_id together with the merge-duplicates preference below asks PostgREST
        // to upsert. An existing row with the same user_id is then updated instead of causing a
        // conflict error.
        using var req = BuildRequest(HttpMethod.Post, "/rest/v1/mythril_user_profiles?on_conflict=user_id", accessToken, payload.ToJsonString());
        // The header has to be set before SendSafeAsync sends the request; it is specific to this
        // upsert and is not part of BuildRequest.
        req.Headers.Add("Prefer", "resolution=merge-duplicates");
        var (code, json) = await SendSafeAsync(req);
        if (code == 401)
            return (false, true, "Oturum süresi doldu.");
        return IsSuccess(code)
            ? (true, false, "Bulut profili güncellendi.")
            : (false, false, ExtractError(json, "Profil buluta kaydedilemedi."));
    }

    public static async Task<(bool Success, bool SessionExpired, string? SettingsJson, string? ExtensionsJson, string? ThemeJson, string Message)> FetchUserProfileAsync(string accessToken, string userId)
    {
        if (!SupabaseConfig.IsConfigured)
            return (false, false, null, null, null, "Supabase yapılandırılmadı.");

        // The user id is escaped for the eq filter, and select limits the returned columns to the
        // three JSON blobs.
        string path = $"/rest/v1/mythril_user_profiles?user_id=eq.{Uri.EscapeDataString(userId)}&select=settings_json,extensions_json,theme_json";
        using var req = BuildRequest(HttpMethod.Get, path, accessToken);
        var (code, json) = await SendSafeAsync(req);
        if (code == 401)
            return (false, true, null, null, null, "Oturum süresi doldu.");
        if (!IsSuccess(code))
            return (false, false, null, null, null, ExtractError(json, "Bulut profili alınamadı."));

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // An empty array, meaning no matching row, is reported as a failure with the no-backup
            // message. A non-array body takes the same path.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return (false, false, null, null, null, "Bulutta henüz kayıtlı profil yedeği bulunamadı.");

            // Only the first row is used. Each column comes back as raw JSON text, so a SQL null
            // becomes the text "null", while a missing property becomes C# null.
            JsonElement row = doc.RootElement[0];
            return (true, false,
                row.TryGetProperty("settings_json", out JsonElement s) ? s.GetRawText() : null,
                row.TryGetProperty("extensions_json", out JsonElement e) ? e.GetRawText() : null,
                row.TryGetProperty("theme_json", out JsonElement t) ? t.GetRawText() : null,
                "Buluttaki ayarlar, eklentiler ve tema geri yüklendi.");
        }
        catch
        {
            // Any parse error in the body ends here instead of propagating.
            return (false, false, null, null, null, "Profil yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Calls an RPC with only the apikey and no bearer token, so no user is attached. The platform
    /// is fixed to "windows", and any failure collapses to false.
    /// </summary>
    public static async Task<bool> SubmitAnonymousOnboardingAsync(string usage, string engine, string priority, string mode)
    {
        if (!SupabaseConfig.IsConfigured)
            return false;
        try
        {
            string body = JsonSerializer.Serialize(new
            {
                p_usage = usage,
                p_engine = engine,
                p_priority = priority,
                p_mode = mode,
                p_platform = "windows",
            });
            // The response body is discarded; only the status decides the result.
            using var req = BuildRequest(HttpMethod.Post, "/rest/v1/rpc/submit_mythril_onboarding", jsonBody: body);
            var (code, _) = await SendSafeAsync(req);
            return IsSuccess(code);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Top-level fields are read first, then a nested "user" object overrides id and email. Inside
    /// user_metadata, display_name is preferred over full_name. A top-level user_metadata is
    /// consulted only when no "user" object exists, and only for display_name.
    /// </summary>
    private static SupabaseSession ParseSession(string json, string fallbackEmail)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Missing keys become empty strings, and callers test AccessToken with IsNullOrEmpty
            // to decide whether a sign-in happened.
            string access = root.TryGetProperty("access_token", out JsonElement a) ? a.GetString() ?? "" : "";
            string refresh = root.TryGetProperty("refresh_token", out JsonElement r) ? r.GetString() ?? "" : "";
            string uid = root.TryGetProperty("id", out JsonElement id) ? id.GetString() ?? "" : "";
            // A JSON null email falls back to fallbackEmail as well.
            string email = root.TryGetProperty("email", out JsonElement em) ? em.GetString() ?? fallbackEmail : fallbackEmail;
            string displayName = "";
            if (root.TryGetProperty("user", out JsonElement userEl) && userEl.ValueKind == JsonValueKind.Object)
            {
                if (userEl.TryGetProperty("id", out JsonElement uidEl))
                    uid = uidEl.GetString() ?? uid;
                if (userEl.TryGetProperty("email", out JsonElement userEmail))
                    email = userEmail.GetString() ?? email;
                if (userEl.TryGetProperty("user_metadata", out JsonElement userMeta)
                    && userMeta.ValueKind == JsonValueKind.Object)
                {
                    if (userMeta.TryGetProperty("display_name", out JsonElement dn))
                        displayName = dn.GetString() ?? "";
                    else if (userMeta.TryGetProperty("full_name", out JsonElement fn))
                        displayName = fn.GetString() ?? "";
                }
            }
            else if (root.TryGetProperty("user_metadata", out JsonElement umTop)
                     && umTop.ValueKind == JsonValueKind.Object
                     && umTop.TryGetProperty("display_name", out JsonElement dnTop))
            {
                displayName = dnTop.GetString() ?? "";
            }

            return new SupabaseSession
            {
                AccessToken = access,
                RefreshToken = refresh,
                UserId = uid,
                Email = email,
                DisplayName = displayName.Trim(),
            };
        }
        catch
        {
            // GetString throws when a field is not a string, for example a numeric id. Any such
            // error lands here and yields empty tokens, which every caller treats as no session.
            return new SupabaseSession { Email = fallbackEmail };
        }
    }

    /// <summary>
    /// The code comes from error_code, or else from "code" only when it is a string, so a numeric
    /// code is ignored. The message is the first non-blank string among msg, message,
    /// error_description and error. The code is lowercased while the message keeps its case. For
    /// example {"code":400,"msg":" Invalid "} gives ("Invalid", "").
    /// </summary>
    private static (string msg, string code) ExtractRawError(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            string code = "";
            // A non-string error_code makes GetString throw, which sends this method to the catch
            // and returns both parts empty.
            if (root.TryGetProperty("error_code", out JsonElement ec))
                code = ec.GetString() ?? "";
            else if (root.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String)
                code = c.GetString() ?? "";

            foreach (string key in new[] { "msg", "message", "error_description", "error" })
            {
                if (root.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String)
                {
                    string? s = el.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        return (s.Trim(), code.ToLowerInvariant());
                }
            }
            return ("", code.ToLowerInvariant());
        }
        catch
        {
            return ("", "");
        }
    }

    private static bool IsEmailNotConfirmedError(string json)
    {
        (string msg, string code) = ExtractRawError(json);
        // The message is matched case-insensitively so different capitalizations of the same
        // phrase are recognized.
        return code == "email_not_confirmed"
               || msg.Contains("email not confirmed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so order matters. For instance, any
    /// message containing "connection" is classified as a network problem before the credential or
    /// rate-limit checks run.
    /// </summary>
    private static string ExtractError(string json, string fallback)
    {
        (string msg, string code) = ExtractRawError(json);
        string lowerMsg = (msg ?? "").ToLowerInvariant();

        if (code == "network_error" || lowerMsg.Contains("timed out") || lowerMsg.Contains("no such host")
            || lowerMsg.Contains("actively refused") || lowerMsg.Contains("connection"))
            return "Sunucuya bağlanılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.";

        if (code == "email_not_confirmed" || lowerMsg.Contains("email not confirmed"))
            return "E-posta adresiniz henüz doğrulanmadı. Gelen kutunuzdaki 6 haneli kodla doğrulayın.";

        if (code == "invalid_credentials" || lowerMsg.Contains("invalid login credentials") || lowerMsg.Contains("invalid grant"))
            return "E-posta adresi veya şifre hatalı.";

        if (code == "user_already_exists" || code == "email_exists" || lowerMsg.Contains("user already registered") || lowerMsg.Contains("already been registered"))
            return "Bu e-posta adresiyle kayıtlı bir Mythril hesabı zaten var. Giriş yapmayı deneyin.";

        if (code == "otp_expired" || code == "otp_disabled" || lowerMsg.Contains("token has expired")
            || lowerMsg.Contains("expired or is invalid") || lowerMsg.Contains("invalid token"))
            return "Doğrulama kodu geçersiz veya süresi dolmuş. Yeni kod isteyebilirsiniz.";

        if (code == "over_email_send_rate_limit" || code == "over_request_rate_limit" || lowerMsg.Contains("rate limit")
            || lowerMsg.Contains("only request this after"))
        {
            // Runs on the lowered message and captures the first number followed by "second",
            // which also matches "seconds". For example "...after 42 seconds" yields a wait of 42
            // in the returned text.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(lowerMsg, @"(\d+)\s*second");
            if (m.Success)
                return $"Güvenlik nedeniyle yeni e-posta istemeden önce {m.Groups[1].Value} saniye bekleyin.";
            return "Çok sık istek gönderildi. Lütfen kısa bir süre bekleyip tekrar deneyin.";
        }

        if (code == "same_password" || lowerMsg.Contains("different from the old password"))
            return "Yeni şifreniz mevcut şifrenizden farklı olmalıdır.";

        // The fixed text describes the password rules rather than echoing the server's
        // requirement, so any change to those rules must be made in this string.
        if (code == "weak_password" || lowerMsg.Contains("password should be at least"))
            return "Şifre güvenlik kurallarını karşılamıyor (en az 10 karakter, büyük/küçük harf ve rakam).";

        if (code == "email_address_invalid" || code == "validation_failed" || lowerMsg.Contains("unable to validate email") || lowerMsg.Contains("invalid email"))
            return "Lütfen geçerli bir e-posta adresi girin.";

        if (code == "signup_disabled" || lowerMsg.Contains("signups not allowed"))
            return "Yeni hesap kaydı şu anda geçici olarak kapalı.";

        if (code == "session_not_found" || lowerMsg.Contains("jwt expired"))
            return "Oturumunuzun süresi doldu. Lütfen yeniden giriş yapın.";

        // A server message that matched no rule is shown only if it contains a Turkish-specific
        // letter, meaning it is already localized; otherwise the caller's fallback is returned.
        if (!string.IsNullOrEmpty(msg) && msg.IndexOfAny("çğıöşüÇĞİÖŞÜ".ToCharArray()) >= 0)
            return msg;

        return fallback;
    }
}
