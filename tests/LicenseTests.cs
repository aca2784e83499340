/*
 * Drives LicenseManager through its public calls and, by reflection, through its non-public
 * parsing, encryption and cache members, checking each refusal or status that comes back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using LanviNia.Core;
using Xunit;

/// <summary>The licence client against the server stand-in, which always refuses, and the rules of
/// its gate. No test here grants use: every cache or answer built is one that must be refused.</summary>
public class LicenseTests
{
    /// <summary>
    /// Invokes a non-public static method by name; an unknown name makes GetMethod return null, and
    /// an exception inside the method arrives wrapped in TargetInvocationException.
    /// </summary>
    private static object Call(string method, params object[] args) =>
        typeof(LicenseManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    private static T Get<T>(string property) =>
        (T)typeof(LicenseManager).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void The_server_refuses_check_activate_and_deactivate()
    {
        LicenseManager.RefreshStatus();
        Assert.False(LicenseManager.EstaActivado());
        Assert.Equal("Trial expired — license required", LicenseManager.StatusText());
        // Activar and Desactivar both answer with a flag and a message, and neither leaves the
        // machine activated.
        Assert.Equal((false, "License key not accepted by the license server."), LicenseManager.Activar(" abcd-1234 "));
        Assert.Equal((false, "No active license on this machine to deactivate."), LicenseManager.Desactivar());
        Assert.False(LicenseManager.EstaActivado());
    }

    [Fact]
    public void Answers_are_read_by_their_status()
    {
        var trial = (LicenseStatus)Call("ParseResponse", "{\"status\":\"trial\",\"days_left\":7,\"grace_days\":3}");
        Assert.True(trial.IsTrial && trial.DaysLeft == 7 && trial.GraceDays == 3);
        var active = (LicenseStatus)Call("ParseResponse", "{\"status\":\"active\",\"days_left\":30,\"plan\":\"Pro\",\"expires_at\":\"2027-01-01\"}");
        Assert.True(active.IsActive && active.Plan == "Pro" && active.ExpiresAt == "2027-01-01");
        var expired = (LicenseStatus)Call("ParseResponse", "{\"status\":\"expired\",\"days_left\":9,\"plan\":\"Pro\"}");
        // An expired answer drops the JSON's 9 days and its plan, giving 0 and null.
        Assert.True(expired.IsExpired && !expired.IsAllowed && expired.DaysLeft == 0 && expired.Plan == null);
        // A status outside trial, active and expired, and a body that is not JSON, both parse to
        // null.
        Assert.Null(Call("ParseResponse", "{\"status\":\"revoked\",\"days_left\":9}"));
        Assert.Null(Call("ParseResponse", "<html>Bad gateway</html>"));
    }

    [Fact]
    public void Trial_status_text_counts_the_days_left()
    {
        // Zero days reads as the last day, one day is singular, and an unknown status gives
        // Unknown whatever the count.
        Assert.Equal("Trial — last day", new LicenseStatus("trial", 0).StatusText);
        Assert.Equal("Trial — 1 day remaining", new LicenseStatus("trial", 1).StatusText);
        Assert.Equal("Trial — 12 days remaining", new LicenseStatus("trial", 12).StatusText);
        Assert.Equal("Unknown", new LicenseStatus("revoked", 12).StatusText);
    }

    [Fact]
    public void The_offline_cache_refuses_unreadable_foreign_and_outdated_files()
    {
        // Each step overwrites the file at the manager's own cache path, and the finally block
        // deletes it.
        string path = Get<string>("CachePath");
        byte[] Seal(string payload, byte[] key) => (byte[])Call("AesEncrypt", Encoding.UTF8.GetBytes(payload), key);
        long daysAgo(int days) => DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeSeconds();
        try
        {
            // Bytes that are not a sealed payload load as null.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            Assert.Null(Call("LoadCachedStatus"));

            // A payload sealed with a key derived for another machine name is refused as well.
            File.WriteAllBytes(path, Seal($"active|0|{daysAgo(0)}||Pro|14", (byte[])Call("DeriveKey", "ANOTHER-MACHINE")));
            Assert.Null(Call("LoadCachedStatus"));

            byte[] key = Get<byte[]>("AesKey");
            // Sealed with this machine's key, each payload below loads, but always as expired.
            File.WriteAllBytes(path, Seal($"trial|3|{daysAgo(6)}||", key));
            Assert.True(((LicenseStatus)Call("LoadCachedStatus")).IsExpired);
            File.WriteAllBytes(path, Seal($"active|0|{daysAgo(15)}||Pro|14", key));
            Assert.True(((LicenseStatus)Call("LoadCachedStatus")).IsExpired);
            File.WriteAllBytes(path, Seal($"active|0|{daysAgo(181)}||Pro|", key));
            Assert.True(((LicenseStatus)Call("LoadCachedStatus")).IsExpired);
        }
        finally { File.Delete(path); }
    }
}
