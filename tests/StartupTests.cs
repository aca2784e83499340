/*
 * Loads the add-in the way the host does, from the manifest in the test output directory. It
 * checks that the extension receives the application, deploys its toolbox and server script, and
 * registers that toolbox. It also checks that each button is enabled with the expected captions. A
 * second test opens every toolbox tool through the private dialog helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.GeoprocessingUI;
using LanviNia;
using LanviNia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The assembly attribute above runs all tests one at a time, which the static state used here and
/// in the server tests relies on.
/// </summary>
public class StartupTests
{
    [Fact]
    public void Loading_through_the_manifest_starts_the_extension_and_enables_every_button()
    {
        var app = new MxApplication();
        var (extensions, buttons) = AddInHost.Load(AppDomain.CurrentDomain.BaseDirectory, app);

        Assert.Same(app, WeldeLixExtension.App);
        Assert.True(File.Exists(GpToolHelper.PytPath));
        // The deployed toolbox is the last one registered with the geoprocessor.
        Assert.Equal(GpToolHelper.PytPath, Geoprocessor.Toolboxes.Last());
        Assert.True(File.Exists(Path.Combine(GpToolHelper.ProgramDataDir, "mcp_server", "arcgis_mcp_server.py")));
        foreach (var button in buttons) button.Update();
        Assert.All(buttons, b => Assert.True(b.Enabled));
        // Captions come in load order, and the MCP button reads "Start" because no server is
        // running.
        Assert.Equal(new[]
        {
            "Stream Network", "Watershed Delineation", "Morphometric Analysis", "HypsoBasin", "Azimuth & Distance",
            "Calculate Angles", "Tree Planting Pattern", "Polygon to Ordered Points", "Lines to Ordered Points",
            "Land Use Change", "License Info", "Start MCP Server",
        }, buttons.Select(b => b.Caption));

        extensions.Single().Shutdown();
        // Shutdown clears the static App reference set at load.
        Assert.Null(WeldeLixExtension.App);
    }

    [Fact]
    public void Each_tool_button_opens_its_tool_from_the_deployed_toolbox()
    {
        var app = new MxApplication();
        new WeldeLixExtension().Startup(app);
        MethodInfo open = typeof(GpToolHelper).GetMethod("TryOpenToolDialog", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (string tool in new[]
        {
            "StreamNetwork", "WatershedDelineation", "MorphometricAnalysis", "HypsometricCurve", "AzimuthDistanceToLine",
            "CalculateAngles", "TreePlantingPattern", "PolygonToOrderedPoints", "LinesToOrderedPoints", "LandUseChangeDetection",
        })
        {
            Assert.True((bool)open.Invoke(null, new object[] { GpToolHelper.PytPath, tool }));
            // Each open is recorded with the toolbox path, the tool name and the application's
            // window handle, so the last entry belongs to this call.
            Assert.Equal((GpToolHelper.PytPath, tool, app.hWnd), GPToolCommandHelperClass.Opened.Last());
        }
    }
}
