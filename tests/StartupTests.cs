using System;
using System.Linq;
using ESRI.ArcGIS.ArcMapUI;
using LanviNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartupTests
{
    [Fact]
    public void Loading_through_the_manifest_starts_the_extension_and_enables_every_button()
    {
        var app = new MxApplication();
        var (extensions, buttons) = AddInHost.Load(AppDomain.CurrentDomain.BaseDirectory, app);

        Assert.Same(app, WeldeLixExtension.App);
        foreach (var button in buttons) button.Update();
        Assert.All(buttons, b => Assert.True(b.Enabled));
        Assert.Equal(new[]
        {
            "Stream Network", "Watershed Delineation", "Morphometric Analysis", "HypsoBasin", "Azimuth & Distance",
            "Calculate Angles", "Tree Planting Pattern", "Polygon to Ordered Points", "Lines to Ordered Points",
            "Land Use Change", "License Info", "Start MCP Server",
        }, buttons.Select(b => b.Caption));

        extensions.Single().Shutdown();
        Assert.Null(WeldeLixExtension.App);
    }
}
