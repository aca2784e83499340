/*
 * Checks the update checker against a JSON version record and tests its version comparison.
 * FetchAsync is private, so it is invoked by reflection and its result is cast to a Task before
 * being awaited.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using LanviNia.Core;
using Newtonsoft.Json.Linq;
using Xunit;

public class UpdateCheckerTests
{
    [Fact]
    public async Task FetchAsync_reads_the_servers_version_record()
    {
        // The expected record is read from a file four directories above the build output, and
        // every field is compared.
        var record = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/version.json")));
        var fetch = typeof(UpdateChecker).GetMethod("FetchAsync", BindingFlags.NonPublic | BindingFlags.Static);
        var info = await (Task<UpdateInfo>)fetch.Invoke(null, null);

        Assert.True(info.UpdateEnabled);
        Assert.Equal((string)record["version"], info.Version);
        Assert.Equal((string)record["release_date"], info.ReleaseDate);
        Assert.Equal((string)record["release_notes"], info.ReleaseNotes);
        Assert.Equal((string)record["download_url"], info.DownloadUrl);
        Assert.Equal((string)record["info_url"], info.InfoUrl);
        Assert.Equal((bool)record["force_update"], info.ForceUpdate);
    }

    [Fact]
    public void IsNewer_compares_versions_and_refuses_unparsable_ones()
    {
        // Components compare as numbers, so 10 beats 9 even though "1.0.10" sorts below "1.0.9" as
        // text.
        Assert.True(UpdateChecker.IsNewer("1.0.10", "1.0.9"));
        // Equal versions do not count as newer.
        Assert.False(UpdateChecker.IsNewer("1.0.1", "1.0.1"));
        Assert.False(UpdateChecker.IsNewer("0.9", "1.0.1"));
        // An unparsable version on either side gives false rather than throwing.
        Assert.False(UpdateChecker.IsNewer("v2", "1.0.1"));
        Assert.False(UpdateChecker.IsNewer("2.0", ""));
    }
}
