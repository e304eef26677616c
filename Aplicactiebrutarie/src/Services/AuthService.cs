/*
 * Keeps the signed-in session for the app and stores it on disk, encrypted for the current Windows
 * user, so a restart or a lost connection can still sign someone in. Online owner and employee
 * logins post to the auth endpoints, build a SessionInfo, write the matching entry into the shared
 * _cache, persist it, and then publish the session through Current and SessionChanged. Offline
 * paths read only from _cache: owners are checked against a salted PBKDF2 hash of their last
 * online password, and employees against the active-user list saved by SyncEmployeeListAsync.
 * Until LoadSessionFromCache fills _cache from the file, _cache is empty, so a login made before
 * it runs overwrites the stored file with only the new entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aplicactie_brutarie.Data;
using Serilog;

namespace Aplicactie_brutarie.Services
{
    /// <summary>
    /// A single process-wide instance holds Current and _cache, so every screen that reads Instance
    /// sees the same session and the same cached data.
    /// </summary>
    public sealed class AuthService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode builds the instance once, even when the first calls
        /// come from several threads at the same time.
        /// </summary>
        private static readonly Lazy<AuthService> _instance = new(() => new AuthService());
        public static AuthService Instance => _instance.Value;

        /// <summary>
        /// Per-user local application data folder; PersistCache creates the subfolder when it is
        /// missing, and LogoutAsync deletes the file.
        /// </summary>
        private static readonly string SessionFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestHub", "session.dat");

        /// <summary>
        /// Null means no one is signed in; LogoutAsync, a failed cache load, and a cache load that
        /// finds no valid entry before any login all leave it null.
        /// </summary>
        public SessionInfo? Current { get; private set; }
        /// <summary>
        /// Raised with the new session after each successful online or offline login, and with null
        /// on logout; it is not raised when LoadSessionFromCache restores a session.
        /// </summary>
        public event EventHandler<SessionInfo?>? SessionChanged;
        public event EventHandler? SessionExpired;

        /// <summary>
        /// Lets other code in this assembly raise SessionExpired, since a C# event can only be
        /// invoked from inside its declaring class.
        /// </summary>
        internal void FireSessionExpired() => SessionExpired?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The single in-memory copy of session.dat: owner entry, last employee entry and employee
        /// list; every change to it is followed by PersistCache so disk and memory match.
        /// </summary>
        private SessionCacheDto _cache = new();

        private AuthService() { }

        /// <summary>Încarcă sesiunea cached la startup. Return true dacă există sesiune validă.</summary>
        public bool LoadSessionFromCache()
        {
            try
            {
                if (!File.Exists(SessionFilePath)) return false;

                var encrypted = File.ReadAllBytes(SessionFilePath);
                // DPAPI with CurrentUser scope, so only the same Windows account can decrypt the
                // file; another account or a corrupted file throws and reaches the wipe path
                // below.
                var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);

                var cache = JsonSerializer.Deserialize<SessionCacheDto>(json);
                if (cache == null) return false;

                // The whole cache is kept even when no session is restored, so the employee list
                // and the owner's offline hash stay available for the offline logins.
                _cache = cache;

                // A still-valid employee session wins over the owner: when both entries are live,
                // the employee is restored.
                if (cache.LastEmployee != null && cache.LastEmployee.AccessExpiresAt > DateTime.UtcNow)
                {
                    Current = new SessionInfo
                    {
                        Actor = "employee",
                        UserId = cache.LastEmployee.UserId,
                        Username = cache.LastEmployee.Username,
                        FullName = cache.LastEmployee.FullName,
                        Role = cache.LastEmployee.Role,
                        CompanyId = cache.LastEmployee.CompanyId,
                        AccessToken = cache.LastEmployee.AccessToken,
                        AccessTokenExpiresAt = cache.LastEmployee.AccessExpiresAt
                    };
                    return true;
                }

                // The owner is restored as long as the refresh token is valid, even when the
                // 15-minute access token has already expired; TryRefreshAccessTokenAsync can then
                // renew it from RefreshToken.
                if (cache.Owner != null && cache.Owner.RefreshExpiresAt > DateTime.UtcNow)
                {
                    Current = new SessionInfo
                    {
                        Actor = "owner",
                        UserId = cache.Owner.UserId,
                        Email = cache.Owner.Email,
                        FullName = cache.Owner.FullName,
                        Role = cache.Owner.Role,
                        CompanyId = cache.Owner.CompanyId,
                        AccessToken = cache.Owner.AccessToken,
                        RefreshToken = cache.Owner.RefreshToken,
                        AccessTokenExpiresAt = cache.Owner.AccessExpiresAt,
                        RefreshTokenExpiresAt = cache.Owner.RefreshExpiresAt
                    };
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // An unreadable or undecryptable file is deleted and memory is reset, so the next
                // start does not fail on the same file again.
                Log.Warning(ex, "[AuthService] Session cache load failed; wiping.");
                try { File.Delete(SessionFilePath); } catch { }
                _cache = new SessionCacheDto();
                Current = null;
                return false;
            }
        }

        private void PersistCache()
        {
            try
            {
                var json = JsonSerializer.Serialize(_cache);
                var plain = Encoding.UTF8.GetBytes(json);
                // The entry is encrypted with the same CurrentUser scope that LoadSessionFromCache
                // uses to decrypt it; a different scope would make the saved file unreadable
                // there.
                var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

                // Writing to a temporary file first means a crash mid-write leaves the previous
                // session.dat whole; File.Replace or File.Move then swaps in the complete file.
                var tempPath = SessionFilePath + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath)!);
                File.WriteAllBytes(tempPath, encrypted);
                if (File.Exists(SessionFilePath))
                    File.Replace(tempPath, SessionFilePath, null);
                else
                    File.Move(tempPath, SessionFilePath);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers keep the in-memory session even when
                // the disk copy could not be updated.
                Log.Error(ex, "[AuthService] PersistCache failed");
            }
        }

        public async Task<LoginResult> LoginOwnerAsync(string email, string password, CancellationToken ct)
        {
            try
            {
                using var client = ApiHttp.CreateHttpClient();
                // The request only tells the caller whether sign-in succeeded: any non-success
                // status is reported as wrong credentials, without reading the body.
                var response = await client.PostAsJsonAsync("/auth/login",
                    new { email, password }, ct);

                if (!response.IsSuccessStatusCode)
                    return new LoginResult { Success = false, ErrorMessage = "Email sau parola incorecta" };

                // With object as the value type, System.Text.Json gives each value back as a
                // JsonElement, which is why the checks below test for JsonElement and ToString
                // returns the raw string.
                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(cancellationToken: ct);
                if (body == null)
                    return new LoginResult { Success = false, ErrorMessage = "Raspuns invalid" };

                // When the server asks for a second factor, no session is created; the caller gets
                // TempEmail to pass to Complete2FAAsync together with the TOTP code.
                if (body.ContainsKey("requires_2fa") && body["requires_2fa"] is JsonElement je && je.ValueKind == JsonValueKind.True)
                    return new LoginResult
                    {
                        Success = false,
                        RequiresTwoFactor = true,
                        TempEmail = body.ContainsKey("temp_email") ? body["temp_email"]?.ToString() ?? email : email
                    };

                // BuildOwnerSession throws when access_token, refresh_token or user is missing,
                // and the catch below reports that as a network error.
                return BuildOwnerSession(body, email, password);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AuthService] Owner login failed");
                return new LoginResult { Success = false, ErrorMessage = "Eroare de retea" };
            }
        }

        public async Task<LoginResult> Complete2FAAsync(string tempEmail, string totpCode, CancellationToken ct)
        {
            try
            {
                using var client = ApiHttp.CreateHttpClient();
                var response = await client.PostAsJsonAsync("/auth/login/2fa",
                    new { email = tempEmail, totp_code = totpCode }, ct);

                if (!response.IsSuccessStatusCode)
                    return new LoginResult { Success = false, ErrorMessage = "Cod 2FA invalid" };

                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(cancellationToken: ct);
                if (body == null)
                    return new LoginResult { Success = false, ErrorMessage = "Raspuns invalid" };

                // A null password means the offline hash is not recomputed; BuildOwnerSession
                // reuses the cached hash only when the user id matches.
                return BuildOwnerSession(body, tempEmail, null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AuthService] 2FA failed");
                return new LoginResult { Success = false, ErrorMessage = "Eroare de retea" };
            }
        }

        /// <summary>
        /// Shared by both owner login paths: it builds the session from the response and the cached
        /// owner entry, persists it, then sets Current and raises SessionChanged, in that order.
        /// </summary>
        private LoginResult BuildOwnerSession(Dictionary<string, object> body, string email, string? password)
        {
            var accessToken = body["access_token"].ToString()!;
            var refreshToken = body["refresh_token"].ToString()!;

            // The user value is a JsonElement; a round-trip through JSON turns it into a
            // dictionary so its fields can be read by key.
            var userJson = JsonSerializer.Serialize(body["user"]);
            var user = JsonSerializer.Deserialize<Dictionary<string, object>>(userJson)!;

            // The expiry times are set locally, 15 minutes for access and 30 days for refresh,
            // rather than read from the response.
            var now = DateTime.UtcNow;
            var session = new SessionInfo
            {
                Actor = "owner",
                UserId = ConvertToInt(user["id"]),
                Email = email,
                FullName = user.ContainsKey("full_name") ? user["full_name"]?.ToString() ?? "" : "",
                Role = user.ContainsKey("role") ? user["role"]?.ToString() ?? "" : "",
                CompanyId = user.ContainsKey("company_id") ? ConvertToInt(user["company_id"]) : 0,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                AccessTokenExpiresAt = now.AddMinutes(15),
                RefreshTokenExpiresAt = now.AddDays(30),
                LastOnlineSyncAt = now
            };

            // Without a password (two-factor sign-in) the cached hash is kept only for the same
            // owner, so another owner's password never unlocks this account offline.
            var offlineHash = password != null ? ComputePbkdf2(password)
                : _cache.Owner?.UserId == session.UserId ? _cache.Owner.OfflineHash : null;
            // Replaces any earlier owner entry but leaves LastEmployee and the employee list in
            // the cache untouched.
            _cache.Owner = new OwnerSessionDto
            {
                UserId = session.UserId,
                Email = email,
                CompanyId = session.CompanyId,
                Role = session.Role,
                FullName = session.FullName,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                AccessExpiresAt = session.AccessTokenExpiresAt,
                RefreshExpiresAt = session.RefreshTokenExpiresAt!.Value,
                OfflineHash = offlineHash
            };
            // Persisting before Current is set means SessionChanged handlers already find the new
            // owner entry on disk.
            PersistCache();

            Current = session;
            SessionChanged?.Invoke(this, session);
            return new LoginResult { Success = true };
        }

        public async Task<LoginResult> LoginEmployeeAsync(string username, CancellationToken ct)
        {
            try
            {
                using var client = ApiHttp.CreateHttpClient();
                // The username is lowercased before sending, and TryOfflineEmployeeLogin
                // lowercases it the same way, so "Ana" and "ana" resolve to the same account in
                // both paths.
                var response = await client.PostAsJsonAsync("/auth/employee/login",
                    new { username = username.ToLowerInvariant() }, ct);

                if (!response.IsSuccessStatusCode)
                    return new LoginResult { Success = false, ErrorMessage = "Utilizator inexistent sau dezactivat" };

                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(cancellationToken: ct);
                if (body == null)
                    return new LoginResult { Success = false, ErrorMessage = "Raspuns invalid" };

                var accessToken = body["access_token"].ToString()!;
                var userJson = JsonSerializer.Serialize(body["user"]);
                var user = JsonSerializer.Deserialize<Dictionary<string, object>>(userJson)!;

                var now = DateTime.UtcNow;
                var session = new SessionInfo
                {
                    Actor = "employee",
                    UserId = ConvertToInt(user["id"]),
                    Username = user["username"].ToString()!,
                    FullName = user.ContainsKey("full_name") ? user["full_name"]?.ToString() ?? "" : "",
                    Role = user.ContainsKey("role") ? user["role"]?.ToString() ?? "" : "",
                    CompanyId = user.ContainsKey("company_id") ? ConvertToInt(user["company_id"]) : 0,
                    AccessToken = accessToken,
                    AccessTokenExpiresAt = now.AddHours(8),
                    LastOnlineSyncAt = now
                };

                // Only the most recent employee is kept; a new employee login overwrites the
                // previous entry, and no refresh token is stored.
                _cache.LastEmployee = new LastEmployeeDto
                {
                    UserId = session.UserId,
                    Username = session.Username!,
                    FullName = session.FullName,
                    Role = session.Role,
                    CompanyId = session.CompanyId,
                    AccessToken = accessToken,
                    AccessExpiresAt = session.AccessTokenExpiresAt
                };
                PersistCache();

                Current = session;
                SessionChanged?.Invoke(this, session);
                return new LoginResult { Success = true };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AuthService] Employee login failed");
                return new LoginResult { Success = false, ErrorMessage = "Eroare de retea" };
            }
        }

        public bool TryOfflineOwnerLogin(string email, string password)
        {
            if (_cache.Owner == null || _cache.Owner.OfflineHash == null) return false;
            // Email matching ignores case, so the address typed offline may differ in case from
            // the one used online.
            if (!string.Equals(_cache.Owner.Email, email, StringComparison.OrdinalIgnoreCase)) return false;

            // Calcule hash și compară
            var salt = Convert.FromBase64String(_cache.Owner.OfflineHash.SaltB64);
            var expectedHash = Convert.FromBase64String(_cache.Owner.OfflineHash.HashB64);
            var actualHash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                _cache.Owner.OfflineHash.Iterations,
                HashAlgorithmName.SHA256,
                32);

            // FixedTimeEquals takes the same time whatever the first differing byte is, and
            // returns false when the two arrays differ in length.
            if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                return false;

            // The offline session reuses the cached tokens and their stored expiry times, which
            // may already be past; IsOffline marks that no server call was made.
            Current = new SessionInfo
            {
                Actor = "owner",
                UserId = _cache.Owner.UserId,
                Email = email,
                FullName = _cache.Owner.FullName,
                Role = _cache.Owner.Role,
                CompanyId = _cache.Owner.CompanyId,
                AccessToken = _cache.Owner.AccessToken,
                RefreshToken = _cache.Owner.RefreshToken,
                AccessTokenExpiresAt = _cache.Owner.AccessExpiresAt,
                RefreshTokenExpiresAt = _cache.Owner.RefreshExpiresAt,
                IsOffline = true
            };
            SessionChanged?.Invoke(this, Current);
            return true;
        }

        /// <summary>
        /// Succeeds for any name in the cached active-user list; it returns false when
        /// SyncEmployeeListAsync has never filled the list or when LogoutAsync has cleared it.
        /// </summary>
        public bool TryOfflineEmployeeLogin(string username)
        {
            var u = username.ToLowerInvariant();
            foreach (var emp in _cache.EmployeeListCache)
            {
                // Both sides are compared without regard to case, so a cached "ANA" matches input
                // "ana".
                if (string.Equals(emp.Username, u, StringComparison.OrdinalIgnoreCase))
                {
                    Current = new SessionInfo
                    {
                        Actor = "employee",
                        UserId = emp.Id,
                        Username = emp.Username,
                        FullName = emp.FullName,
                        Role = emp.Role,
                        CompanyId = _cache.LastEmployee?.CompanyId ?? 0,
                        AccessToken = "",
                        AccessTokenExpiresAt = DateTime.UtcNow.AddHours(8),
                        IsOffline = true
                    };
                    SessionChanged?.Invoke(this, Current);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On any failure it returns the list already in the cache, which may be empty, so callers
        /// always get a list and never an exception.
        /// </summary>
        public async Task<List<EmployeeInfo>> SyncEmployeeListAsync(CancellationToken ct)
        {
            try
            {
                using var client = ApiHttp.CreateHttpClient();
                var response = await client.GetAsync("/api/company-users/active", ct);
                if (!response.IsSuccessStatusCode) return _cache.EmployeeListCache;

                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(cancellationToken: ct);
                if (body == null) return _cache.EmployeeListCache;

                // A missing users key throws KeyNotFoundException, which lands in the catch and
                // falls back to the cached list.
                var employeesJson = JsonSerializer.Serialize(body["users"]);
                var employees = JsonSerializer.Deserialize<List<EmployeeInfo>>(employeesJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();

                // A successful sync replaces the list completely, so users absent from the
                // response can no longer log in offline.
                _cache.EmployeeListCache = employees;
                _cache.EmployeeListCacheUpdatedAt = DateTime.UtcNow;
                PersistCache();
                return employees;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AuthService] SyncEmployeeListAsync failed");
                return _cache.EmployeeListCache;
            }
        }

        public List<EmployeeInfo> GetCachedEmployeeList() => _cache.EmployeeListCache;

        /// <summary>
        /// Only an owner session with a refresh token can be refreshed; employee sessions and
        /// sessions without a refresh token return false at once.
        /// </summary>
        public async Task<bool> TryRefreshAccessTokenAsync(CancellationToken ct)
        {
            if (Current?.Actor != "owner" || string.IsNullOrEmpty(Current.RefreshToken))
                return false;
            // A null RefreshTokenExpiresAt makes this comparison false, so the request is still
            // sent.
            if (Current.RefreshTokenExpiresAt < DateTime.UtcNow)
                return false;

            try
            {
                using var client = ApiHttp.CreateHttpClient();
                var response = await client.PostAsJsonAsync("/auth/refresh",
                    new { refresh_token = Current.RefreshToken }, ct);
                if (!response.IsSuccessStatusCode) return false;

                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(cancellationToken: ct);
                if (body == null) return false;

                // Current is changed in place, so code that holds the same SessionInfo sees the
                // new token; SessionChanged is not raised.
                Current.AccessToken = body["access_token"].ToString();
                Current.AccessTokenExpiresAt = DateTime.UtcNow.AddMinutes(15);

                // The disk copy is updated only when an owner entry exists in the cache.
                if (_cache.Owner != null)
                {
                    _cache.Owner.AccessToken = Current.AccessToken;
                    _cache.Owner.AccessExpiresAt = Current.AccessTokenExpiresAt;
                    PersistCache();
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The server call is best-effort: its errors are swallowed, so the local sign-out below
        /// always runs.
        /// </summary>
        public async Task LogoutAsync()
        {
            try
            {
                if (Current?.Actor == "owner" && !string.IsNullOrEmpty(Current.RefreshToken))
                {
                    using var client = ApiHttp.CreateHttpClient();
                    await client.PostAsJsonAsync("/auth/logout",
                        new { refresh_token = Current.RefreshToken });
                }
            }
            catch { }

            // Creating a new cache also drops the employee list and the owner's offline hash, so
            // no offline login works until the next online sync or login.
            Current = null;
            _cache.Owner = null;
            _cache.LastEmployee = null;
            try { File.Delete(SessionFilePath); } catch { }
            _cache = new SessionCacheDto();
            SessionChanged?.Invoke(this, null);
        }

        /// <summary>
        /// A fresh random 16-byte salt on each online login means the same password stores a
        /// different hash every time; the iteration count is saved with it so TryOfflineOwnerLogin
        /// can repeat the exact derivation.
        /// </summary>
        private static OfflineHash ComputePbkdf2(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);
            return new OfflineHash
            {
                SaltB64 = Convert.ToBase64String(salt),
                HashB64 = Convert.ToBase64String(hash),
                Iterations = 100000
            };
        }

        /// <summary>
        /// Reads ids that may arrive as int, long, JsonElement or text: JsonElement 42 gives 42,
        /// the string "7" gives 7, and "abc", 3.5 or null give 0.
        /// </summary>
        private static int ConvertToInt(object val)
        {
            if (val is int i) return i;
            // The cast keeps only the low 32 bits, so a long beyond the int range comes back as a
            // different number.
            if (val is long l) return (int)l;
            if (val is JsonElement je)
            {
                // A JsonElement number that does not fit Int32, such as 3.5, falls through to the
                // text parse below, where "3.5" fails and yields 0.
                if (je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var number)) return number;
            }
            // A JsonElement string such as "12" reaches this line, and ToString returns its text
            // without quotes, so it parses to 12.
            return int.TryParse(val?.ToString(), out var parsed) ? parsed : 0;
        }
    }
}
