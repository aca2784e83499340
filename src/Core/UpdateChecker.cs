/*
 * Queries a version endpoint on a background task. If updates are enabled and the advertised
 * version is newer than CurrentVersion, it shows a message box, unless the user skipped that exact
 * version and the update is not forced. Skipped versions are kept per user in the registry. The
 * HTTPS fetch uses the same raw-socket approach as the license code, and JSON fields are extracted
 * with regular expressions. Every failure along the way ends silently in the catch.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LanviNia.Core
{
    /// <summary>
    /// Checks for plugin updates from the version endpoint on startup.
    /// Silent on failure — never blocks or interrupts the user.
    /// </summary>
    internal static class UpdateChecker
    {
        /// <summary>
        /// Compared with the remote version through Version parsing in IsNewer.
        /// </summary>
        public const string CurrentVersion = "1.0.1";
        private const string VERSION_URL   = "https://vendor.example/arcprotools/version.php?product=arcmap";
        private const string PREF_KEY      = "WeldeLixTools_SkipVersion";
        private static readonly string RegKey = @"Software\WeldeLixTools\Preferences";

        /// <summary>
        /// Set whenever the endpoint reports updates enabled, even if the version is not newer;
        /// null until then.
        /// </summary>
        public static UpdateInfo LatestInfo { get; private set; }

        internal static void CheckInBackground()
        {
            // Fire-and-forget: the caller returns immediately and the task is never awaited.
            Task.Run(async () =>
            {
                try
                {
                    var info = await FetchAsync();
                    if (info == null || !info.UpdateEnabled) return;

                    // Stored before the version comparison, so it holds the latest answer even
                    // when no banner is shown.
                    LatestInfo = info;

                    if (!IsNewer(info.Version, CurrentVersion)) return;
                    var skipped = ReadPref(PREF_KEY);
                    // A forced update ignores the user's skipped version.
                    if (!info.ForceUpdate && skipped == info.Version) return;

                    // Marshals the dialog onto the WPF application's UI thread when there is one,
                    // otherwise shows it from the pool thread. Invoke waits until the box is
                    // dismissed.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null)
                        dispatcher.Invoke(() => ShowBanner(info));
                    else
                        ShowBanner(info);
                }
                catch { /* silent */ }
            });
        }

        private static void ShowBanner(UpdateInfo info)
        {
            System.Windows.Forms.MessageBox.Show(
                $"WeldeLix Tools version {info.Version} is available.\n\n" +
                $"Release notes:\n{info.ReleaseNotes}\n\n" +
                "Download from: vendor.example/downloads",
                "WeldeLix Tools — Update Available",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        public static void SkipVersion(string version) => WritePref(PREF_KEY, version);

        /// <summary>
        /// Either string failing to parse gives false, so no banner appears. Parts compare
        /// numerically, e.g. "1.0.10" is newer than "1.0.1", and "1.1" is newer than "1.0.1".
        /// </summary>
        public static bool IsNewer(string remote, string local)
        {
            if (!Version.TryParse(remote, out var r)) return false;
            if (!Version.TryParse(local,  out var l)) return false;
            return r > l;
        }

        private static async Task<UpdateInfo> FetchAsync()
        {
            // GetDirect is synchronous, so it is wrapped in Task.Run to run off the caller.
            string body = await Task.Run(() => GetDirect(VERSION_URL, 8));
            // A false or missing update_enabled yields null, which the caller treats as nothing to
            // do.
            if (!JsonBool(body, "update_enabled")) return null;
            return new UpdateInfo
            {
                UpdateEnabled = true,
                Version       = JsonString(body, "version"),
                ReleaseDate   = JsonString(body, "release_date"),
                ReleaseNotes  = JsonString(body, "release_notes"),
                DownloadUrl   = JsonString(body, "download_url"),
                InfoUrl       = JsonString(body, "info_url"),
                ForceUpdate   = JsonBool(body, "force_update"),
            };
        }

        /// <summary>
        /// Fixed to port 443 and TLS 1.2, accepting only certificates with no policy errors.
        /// HTTP/1.0 lets ReadToEnd finish when the server closes, and headers are stripped at the
        /// first blank line.
        /// </summary>
        private static string GetDirect(string url, int timeoutSec)
        {
            var uri = new Uri(url);
            using var tcp = new TcpClient();
            tcp.SendTimeout    = timeoutSec * 1000;
            tcp.ReceiveTimeout = timeoutSec * 1000;
            tcp.Connect(uri.Host, 443);
            using var ssl = new SslStream(tcp.GetStream(), false,
                (s, cert, chain, err) => err == SslPolicyErrors.None);
            ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, true);
            string req = $"GET {uri.PathAndQuery} HTTP/1.0\r\nHost: {uri.Host}\r\nUser-Agent: WeldeLixTools/1.0\r\n\r\n";
            ssl.Write(Encoding.ASCII.GetBytes(req));
            using var sr = new StreamReader(ssl, Encoding.UTF8);
            string full = sr.ReadToEnd();
            int bodyStart = full.IndexOf("\r\n\r\n");
            return bodyStart >= 0 ? full.Substring(bodyStart + 4) : full;
        }

        private static string ReadPref(string key)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegKey);
                // A missing key, missing value or non-string value reads as "".
                return k?.GetValue(key) as string ?? "";
            }
            catch { return ""; }
        }

        private static void WritePref(string key, string value)
        {
            try
            {
                // Opens the key for writing, creating it if it does not exist yet.
                using var k = Registry.CurrentUser.CreateSubKey(RegKey, true);
                k?.SetValue(key, value);
            }
            catch { }
        }

        private static string JsonString(string json, string key)
        {
            // The pattern allows backslash escapes inside the value. The captured raw text is
            // re-quoted and unescaped by Json.NET, so "a\nb" becomes a real line break and an
            // empty value gives "".
            var m = Regex.Match(json, @"""" + Regex.Escape(key) + @"""" + @"\s*:\s*""((?:[^""\\]|\\.)*)""");
            return m.Success ? Newtonsoft.Json.JsonConvert.DeserializeObject<string>("\"" + m.Groups[1].Value + "\"") : "";
        }

        private static bool JsonBool(string json, string key)
        {
            // Only a literal lowercase true counts; a missing key or any other value gives false.
            var m = Regex.Match(json, @"""" + Regex.Escape(key) + @"""" + @"\s*:\s*(true|false)");
            return m.Success && m.Groups[1].Value == "true";
        }
    }

    /// <summary>
    /// Plain holder for one version answer. The strings default to empty so unset fields are never
    /// null.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public bool   UpdateEnabled { get; set; }
        public bool   ForceUpdate   { get; set; }
        public string Version       { get; set; } = "";
        public string ReleaseDate   { get; set; } = "";
        public string ReleaseNotes  { get; set; } = "";
        public string DownloadUrl   { get; set; } = "";
        public string InfoUrl       { get; set; } = "";
    }
}
