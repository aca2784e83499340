/*
 * Builds a hex machine identifier once and keeps it in a static field. It concatenates the
 * registry MachineGuid, read through the 64-bit view, with the volume serial of the drive holding
 * the system folder, and either read may fail silently. If both are empty it uses the machine
 * name. It returns the SHA-256 of that text as 64 upper-case hex characters.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LanviNia.Core
{
    /// <summary>
    /// Stable machine identifier: SHA256(MachineGuid + system volume serial).
    /// </summary>
    internal static class MachineIdentity
    {
        private static string _cachedMid;

        public static string MachineId
        {
            get
            {
                // There is no lock, so two threads racing the first call may both compute the
                // value; each produces the same string while the inputs are unchanged.
                return _cachedMid ?? (_cachedMid = ComputeMachineId());
            }
        }

        private static string ComputeMachineId()
        {
            var sb = new StringBuilder();

            try
            {
                using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var sub = rk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                string guid = sub?.GetValue("MachineGuid") as string ?? "";
                sb.Append(guid);
            }
            catch { }

            try
            {
                // For example, a system folder of C:\Windows\system32 gives root C:\ and DeviceID
                // C:. "C:" is used when the root is null.
                string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))
                                   ?.TrimEnd('\\') ?? "C:";
                using var s = new ManagementObjectSearcher(
                    $"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='{drive}'");
                foreach (ManagementObject mo in s.Get())
                    sb.Append(mo["VolumeSerialNumber"]?.ToString() ?? "");
            }
            catch { }

            // Falls back to the machine name only when neither source contributed anything.
            if (sb.Length == 0) sb.Append(Environment.MachineName);

            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))
                               .Replace("-", "").ToUpperInvariant();
        }
    }
}
