/*
 * Decides whether the tool may run by asking a licensing web API about this machine's identifier,
 * and keeps the last good answer in an AES-encrypted file for use when the server cannot be
 * reached. The public getters lazily call RefreshStatus, which runs the HTTPS request on a pool
 * thread, blocks until it finishes and stores the result in the shared _status field. A recognised
 * server reply overwrites the cache. A failed request or unrecognised reply falls back to the
 * cache, and a missing, unreadable or too-old cache yields Expired. Activation and deactivation
 * re-query afterwards so later reads see the server's new state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanviNia.Core
{
    /// <summary>
    /// License management via the licensing web API.
    ///
    /// API: api.php
    ///   ?action=check&amp;mid={machine_id}
    ///   ?action=activate&amp;mid={machine_id}&amp;key={KEY}
    ///   ?action=deactivate&amp;mid={machine_id}
    ///   Response JSON: {status, days_left, expires_at, plan, message, grace_days}
    ///
    /// Offline: local encrypted cache with TTL. After TTL expires, falls back to Expired.
    /// </summary>
    internal static class LicenseManager
    {
        private const string API_BASE = "https://vendor.example/arcprotools/api.php";

        /// <summary>
        /// Evaluated once, when the type is initialised.
        /// </summary>
        private static readonly string CacheDir = GpToolHelper.ProgramDataDir;

        private static string CachePath => Path.Combine(CacheDir, "lic.dat");

        /// <summary>
        /// Recomputed on every access from the machine identifier, so the key differs per machine
        /// and a cache file copied from elsewhere is not read back as a valid status.
        /// </summary>
        private static byte[] AesKey => DeriveKey(MachineIdentity.MachineId);

        /// <summary>
        /// Null until the first refresh. The getters that check it refresh lazily, but
        /// LicenseExpiresAt and LicensePlan do not, so they return null until something else has
        /// refreshed.
        /// </summary>
        private static LicenseStatus _status;

        // ── Public API ─────────────────────────────────────────────────────

        public static bool EstaActivado()
        {
            // The first call may block the calling thread for as long as the network request
            // takes.
            if (_status == null) RefreshStatus();
            // Only trial and active count as allowed; expired or any other raw status returns
            // false.
            return _status?.IsAllowed ?? false;
        }

        public static int DaysLeftInTrial()
        {
            if (_status == null) RefreshStatus();
            // Also reported for active licenses; Expired carries 0.
            return _status?.DaysLeft ?? 0;
        }

        public static string StatusText()
        {
            if (_status == null) RefreshStatus();
            return _status?.StatusText ?? "Unknown";
        }

        /// <summary>Date string when the active license expires, or null.</summary>
        public static string LicenseExpiresAt() => _status?.ExpiresAt;

        /// <summary>Plan name of the active license.</summary>
        public static string LicensePlan() => _status?.Plan;

        public static void RefreshStatus()
        {
            try
            {
                // Task.Run moves the async work off any UI synchronization context, so blocking on
                // GetResult cannot deadlock on it. GetResult rethrows the original exception
                // rather than an AggregateException.
                _status = Task.Run(FetchStatusAsync).GetAwaiter().GetResult();
            }
            catch
            {
                // Connect, TLS and timeout failures land here: a cached status within its grace
                // period is used, otherwise Expired.
                _status = LoadCachedStatus() ?? LicenseStatus.Expired();
            }
        }

        /// <summary>Activates a license key online. Returns (success, message).</summary>
        public static (bool Success, string Message) Activar(string key)
        {
            try
            {
                // The key is normalised inside ActivateAsync, so callers may pass it with spaces
                // or in lower case.
                var result = Task.Run(() => ActivateAsync(key)).GetAwaiter().GetResult();
                if (result.Success)
                {
                    // Re-queries the server so that both _status and the cache file reflect the
                    // newly active license.
                    _status = null;
                    RefreshStatus();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Socket, TLS or read failures come back as a failed tuple carrying the exception
                // text instead of propagating to the caller.
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>Deactivates the current license online, freeing it for use on another machine.</summary>
        public static (bool Success, string Message) Desactivar()
        {
            try
            {
                var result = Task.Run(DeactivateAsync).GetAwaiter().GetResult();
                if (result.Success)
                {
                    _status = null;
                    // The cache is removed before refreshing so that, if the server cannot be
                    // reached right now, the fallback cannot bring back the old active status. A
                    // failed delete is ignored.
                    try { File.Delete(CachePath); } catch { }
                    RefreshStatus();
                }
                return result;
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        // ── Async helpers ──────────────────────────────────────────────────

        private static async Task<LicenseStatus> FetchStatusAsync()
        {
            string mid = MachineIdentity.MachineId;
            // The identifier is escaped as query data before being put into the URL.
            string url = $"{API_BASE}?action=check&mid={Uri.EscapeDataString(mid)}";
            string body = await GetDirectAsync(url, 10).ConfigureAwait(false);
            var parsed = ParseResponse(body);
            // Only a recognised status, including an explicit expired, is cached. An empty or
            // unexpected body falls back exactly like a network failure.
            if (parsed != null) { SaveCachedStatus(parsed); return parsed; }
            return LoadCachedStatus() ?? LicenseStatus.Expired();
        }

        private static async Task<(bool Success, string Message)> ActivateAsync(string key)
        {
            string mid = MachineIdentity.MachineId;
            // The key is trimmed and upper-cased before escaping, e.g. " abcd-1234 " is sent as
            // "ABCD-1234".
            string url = $"{API_BASE}?action=activate&mid={Uri.EscapeDataString(mid)}&key={Uri.EscapeDataString(key.Trim().ToUpperInvariant())}";
            string body = await GetDirectAsync(url, 15).ConfigureAwait(false);
            string status = JsonString(body, "status");
            string message = JsonString(body, "message");
            // Success depends only on status being "active". The server's message is shown only on
            // failure, with a fixed text when it is missing.
            return status == "active"
                ? (true, "License activated successfully.")
                : (false, string.IsNullOrEmpty(message) ? "Invalid or already-used key." : message);
        }

        private static async Task<(bool Success, string Message)> DeactivateAsync()
        {
            string mid = MachineIdentity.MachineId;
            string url = $"{API_BASE}?action=deactivate&mid={Uri.EscapeDataString(mid)}";
            string body = await GetDirectAsync(url, 15).ConfigureAwait(false);
            string status = JsonString(body, "status");
            string message = JsonString(body, "message");
            // Deactivation counts as successful only when the server answers status "ok".
            return status == "ok"
                ? (true, "License deactivated. You can now activate it on another machine.")
                : (false, string.IsNullOrEmpty(message) ? "Could not deactivate. Please contact support." : message);
        }

        /// <summary>
        /// Direct HTTPS GET via sockets + SslStream with Tls12 explicit.
        /// Bypasses HttpWebRequest entirely.
        /// </summary>
        private static Task<string> GetDirectAsync(string url, int timeoutSec)
        {
            // The whole blocking socket exchange runs on a pool thread. The port is always 443
            // whatever the URL says. The timeouts cover send and receive but not Connect.
            return Task.Run(() =>
            {
                var uri = new Uri(url);
                using (var tcp = new TcpClient())
                {
                    tcp.SendTimeout    = timeoutSec * 1000;
                    tcp.ReceiveTimeout = timeoutSec * 1000;
                    tcp.Connect(uri.Host, 443);

                    // The server certificate is accepted only when validation reports no policy
                    // errors at all.
                    using (var ssl = new SslStream(tcp.GetStream(), false,
                        (s, cert, chain, err) => err == SslPolicyErrors.None))
                    {
                        // Only TLS 1.2 is offered. The final true asks for certificate revocation
                        // to be checked.
                        ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, true);

                        // An HTTP/1.0 request makes the server close the connection after the
                        // response, which is what lets ReadToEnd below return. It also keeps the
                        // body free of chunked transfer encoding.
                        string request = $"GET {uri.PathAndQuery} HTTP/1.0\r\nHost: {uri.Host}\r\nUser-Agent: WeldeLixTools/1.0\r\n\r\n";
                        byte[] rb = Encoding.ASCII.GetBytes(request);
                        ssl.Write(rb, 0, rb.Length);

                        using (var sr = new StreamReader(ssl, Encoding.UTF8))
                        {
                            string full   = sr.ReadToEnd();
                            // Headers end at the first blank line and everything after it is the
                            // body, e.g. "HTTP/1.1 200 OK\r\nX: y\r\n\r\n{...}" yields "{...}".
                            // With no blank line the whole text is returned.
                            int bodyStart = full.IndexOf("\r\n\r\n");
                            return bodyStart >= 0 ? full.Substring(bodyStart + 4) : full;
                        }
                    }
                }
            });
        }

        // ── Cache helpers ──────────────────────────────────────────────────

        private static void SaveCachedStatus(LicenseStatus s)
        {
            // Any failure, such as a permission or disk error, is swallowed and leaves the
            // previous file in place.
            try
            {
                if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir);
                string ea = s.ExpiresAt ?? "";
                string pl = s.Plan ?? "";
                // The payload is pipe-separated: raw status, days left, save time in Unix seconds,
                // expiry, plan, grace days. A null expiry or plan is written as an empty field,
                // e.g. "trial|3|<seconds>|||0".
                string payload = $"{s.RawStatus}|{s.DaysLeft}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}|{ea}|{pl}|{s.GraceDays}";
                byte[] encrypted = AesEncrypt(Encoding.UTF8.GetBytes(payload), AesKey);
                File.WriteAllBytes(CachePath, encrypted);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is absent or undecodable, or has fewer than three fields.
        /// Returns Expired when it is older than the grace period. Otherwise returns the saved
        /// status marked FromCache, with DaysLeft as saved and not reduced by its age.
        /// </summary>
        private static LicenseStatus LoadCachedStatus()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                byte[] encrypted  = File.ReadAllBytes(CachePath);
                string payload    = Encoding.UTF8.GetString(AesDecrypt(encrypted, AesKey));
                var parts = payload.Split('|');
                // Only status, days and save time are required; the later fields are optional and
                // default to null or 0.
                if (parts.Length < 3) return null;

                string raw     = parts[0];
                int daysLeft   = int.Parse(parts[1]);
                long savedAt   = long.Parse(parts[2]);
                string ea      = parts.Length > 3 && !string.IsNullOrEmpty(parts[3]) ? parts[3] : null;
                string pl      = parts.Length > 4 && !string.IsNullOrEmpty(parts[4]) ? parts[4] : null;
                int grace      = parts.Length > 5 && int.TryParse(parts[5], out int g) ? g : 0;

                // TTL check using effective grace days
                int effectiveGrace = raw == "trial" ? 5 : (grace > 0 ? grace : 180);
                // A trial cache lasts 5 days; other statuses use grace_days, or 180 when it was 0
                // or missing. Age is counted in whole days, so a trial saved 5.9 days ago has
                // ageDays 5, which is not over 5 and is still accepted. At 6 days it becomes
                // Expired.
                long ageDays = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - savedAt) / 86400;
                if (ageDays > effectiveGrace) return LicenseStatus.Expired();

                // A cached "expired" also returns through here, keeping its raw status.
                return new LicenseStatus(raw, daysLeft, true, ea, pl, grace);
            }
            catch { return null; }
        }

        // ── Crypto ─────────────────────────────────────────────────────────

        private static byte[] DeriveKey(string seed)
        {
            // SHA-256 of a fixed prefix plus the seed gives exactly the 32 bytes an AES-256 key
            // needs.
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("WeldeLixTools#" + seed));
        }

        private static byte[] AesEncrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // A fresh random IV is used for every save and stored in front of the ciphertext.
                aes.GenerateIV();
                using var enc = aes.CreateEncryptor();
                byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                // The output layout is the 16-byte IV followed by the ciphertext, which AesDecrypt
                // splits apart again.
                byte[] result = new byte[16 + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
                Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
                return result;
            }
        }

        private static byte[] AesDecrypt(byte[] data, byte[] key)
        {
            // Input shorter than 16 bytes makes the array length negative and throws;
            // LoadCachedStatus catches this and returns null.
            byte[] iv = new byte[16], cipher = new byte[data.Length - 16];
            Buffer.BlockCopy(data, 0, iv, 0, 16);
            Buffer.BlockCopy(data, 16, cipher, 0, cipher.Length);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV  = iv;
                using var dec = aes.CreateDecryptor();
                return dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }

        // ── JSON helpers ───────────────────────────────────────────────────

        private static LicenseStatus ParseResponse(string json)
        {
            try
            {
                // Missing fields read as "" for status, 0 for numbers and null for expiry and
                // plan.
                string rawStatus = JsonString(json, "status");
                int    daysLeft  = JsonInt(json, "days_left");
                string expiresAt = JsonStringNullable(json, "expires_at");
                string plan      = JsonStringNullable(json, "plan");
                int    grace     = JsonInt(json, "grace_days");
                // An unknown or empty status maps to null so the caller falls back to the cache. A
                // trial keeps no plan, and expired discards days and grace.
                return rawStatus switch
                {
                    "trial"   => new LicenseStatus("trial",   daysLeft,        expiresAt: expiresAt, graceDays: grace),
                    "active"  => new LicenseStatus("active",  daysLeft,        expiresAt: expiresAt, plan: plan, graceDays: grace),
                    "expired" => LicenseStatus.Expired(),
                    _         => null,
                };
            }
            catch { return null; }
        }

        private static string JsonString(string json, string key)
        {
            // Takes the first "key": "value" match anywhere in the body. The value must be
            // non-empty and stops at the first double quote. No match gives "".
            var m = Regex.Match(json, @"""" + Regex.Escape(key) + @""""+ @"\s*:\s*""([^""]+)""");
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string JsonStringNullable(string json, string key)
        {
            var m = Regex.Match(json, @"""" + Regex.Escape(key) + @""""+ @"\s*:\s*""([^""]+)""");
            // Same pattern as JsonString, but no match gives null, so an absent or empty value
            // both become null.
            return m.Success ? m.Groups[1].Value : null;
        }

        private static int JsonInt(string json, string key)
        {
            // Only unsigned digits match, so -3 gives 0. A run of digits too large for int also
            // gives 0 through TryParse.
            var m = Regex.Match(json, @"""" + Regex.Escape(key) + @""""+ @"\s*:\s*(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out int v) ? v : 0;
        }
    }

    /// <summary>
    /// Immutable snapshot of one status answer, either from the server or from the cache. RawStatus
    /// drives every flag and the display text.
    /// </summary>
    internal sealed class LicenseStatus
    {
        public string RawStatus   { get; }
        public int    DaysLeft    { get; }
        public bool   FromCache   { get; }
        public string ExpiresAt   { get; }
        public string Plan        { get; }
        public int    GraceDays   { get; }

        public bool IsAllowed => RawStatus == "trial" || RawStatus == "active";
        public bool IsTrial   => RawStatus == "trial";
        public bool IsActive  => RawStatus == "active";
        public bool IsExpired => RawStatus == "expired";

        /// <summary>
        /// For a trial, DaysLeft 1 gives "1 day remaining" and 3 gives "3 days remaining". Zero or
        /// negative gives the last-day text.
        /// </summary>
        public string StatusText => RawStatus switch
        {
            "trial"   => DaysLeft <= 0
                            ? "Trial — last day"
                            : $"Trial — {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} remaining",
            "active"  => "Licensed ✓",
            "expired" => "Trial expired — license required",
            _         => "Unknown",
        };

        public LicenseStatus(string raw, int daysLeft, bool fromCache = false, string expiresAt = null, string plan = null, int graceDays = 0)
        {
            RawStatus = raw;
            DaysLeft  = daysLeft;
            FromCache = fromCache;
            ExpiresAt = expiresAt;
            Plan      = plan;
            GraceDays = graceDays;
        }

        /// <summary>
        /// Carries FromCache false, no expiry, no plan and 0 grace days.
        /// </summary>
        public static LicenseStatus Expired() => new LicenseStatus("expired", 0);
    }
}
