/*
 * Exercises the add-in's command dispatcher by calling its private static ProcessCommand through
 * reflection with a command name and a JSON parameter object, then checking the status and message
 * of the JSON answer. Each test gets its own application and started extension, plus a temporary
 * directory holding a two-polygon shapefile and a small raster file; Dispose shuts the extension
 * down and deletes that directory. After each command the tests read the map, document and layers
 * directly to confirm its effect. Separate tests cover the private ExecuteCode path and the start
 * and stop of the TCP listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessor;
using LanviNia;
using LanviNia.Core;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The MCP commands on the stand-in map, with the application handed to the add-in by
/// starting its extension, as ArcMap does.</summary>
public class McpServerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts with an empty
    /// map and no state carried over from another test.
    /// </summary>
    private readonly MxApplication _app = new MxApplication();
    private readonly WeldeLixExtension _extension = new WeldeLixExtension();
    /// <summary>
    /// The GUID suffix gives each test its own directory, which holds the shapefile, the raster
    /// and, in some tests, the saved document and the launcher scripts.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "weldelix-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Cast to the concrete MxDocument so tests can reach Maps, DocumentFilename and PageLayout
    /// directly.
    /// </summary>
    private MxDocument Doc => (MxDocument)_app.Document;
    private IMap Map => Doc.FocusMap;

    public McpServerTests()
    {
        // Starting the extension is what hands the add-in its application. A later test shuts it
        // down and then expects "No active map." from map commands.
        _extension.Startup(_app);
        Directory.CreateDirectory(_dir);
        var f = new GeometryFactory();
        // The ring runs up, right and down, then repeats its first point to close.
        Polygon Square(double x, double y, double size) => f.CreatePolygon(new[]
        {
            new Coordinate(x, y), new Coordinate(x, y + size), new Coordinate(x + size, y + size),
            new Coordinate(x + size, y), new Coordinate(x, y),
        });
        // "north" covers x 0..10 and y 0..10, and "south" covers x 20..30 and y 5..15, so together
        // they span x 0..30 and y 0..15, which the zoom_to_layer test expects.
        Shapefile.WriteAllFeatures(new[]
        {
            new Feature(Square(0, 0, 10), new AttributesTable { { "NAME", "north" }, { "POP", 120 } }),
            new Feature(Square(20, 5, 10), new AttributesTable { { "NAME", "south" }, { "POP", 80 } }),
        }, Path.Combine(_dir, "parcels.shp"));
        // Only a file at this path is needed for add_raster_layer to succeed.
        File.WriteAllBytes(Path.Combine(_dir, "dem.tif"), new byte[] { 0x49, 0x49, 0x2A, 0 });
    }

    public void Dispose()
    {
        _extension.Shutdown();
        // The recursive delete also removes the .shx and .dbf files that the shapefile writer puts
        // beside the .shp.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// With no parameters an empty JObject is passed, so commands see a missing key rather than a
    /// null object. Anonymous-object members become JSON properties of the same name. The returned
    /// string is parsed so tests can index the answer.
    /// </summary>
    private static JObject Run(string command, object parameters = null)
    {
        MethodInfo process = typeof(McpServer).GetMethod("ProcessCommand", BindingFlags.NonPublic | BindingFlags.Static);
        var p = parameters == null ? new JObject() : JObject.FromObject(parameters);
        return JObject.Parse((string)process.Invoke(null, new object[] { command, p }));
    }

    private static void Success(JObject answer, string message = null)
    {
        // The whole answer is the failure message, so a failed check shows the error text the
        // command returned.
        Assert.True((string)answer["status"] == "success", answer.ToString());
        if (message != null) Assert.Equal(message, (string)answer["message"]);
    }

    private static void Error(JObject answer, string message)
    {
        // Both status and message must match exactly, not just by prefix.
        Assert.Equal("error", (string)answer["status"]);
        Assert.Equal(message, (string)answer["message"]);
    }

    /// <summary>
    /// With no name given, the layer takes the shapefile's base name "parcels", which the other
    /// tests look it up by.
    /// </summary>
    private void AddParcels() => Success(Run("add_vector_layer", new { path = Path.Combine(_dir, "parcels.shp") }));

    [Fact]
    public void Lists_the_map_and_its_layers()
    {
        Success(Run("ping"), "ArcGIS ArcMap MCP Add-In is responsive!");
        AddParcels();
        var info = Run("get_project_info")["data"];
        // A fresh document is titled "Untitled" and has one data frame named "Layers", so after
        // one add the layer count is 1.
        Assert.Equal(("Untitled", "Layers", 1), ((string)info["title"], (string)info["mapName"], (int)info["layerCount"]));
        // The layer is hidden directly on the map, which shows that get_layers reports the live
        // Visible flag and the concrete layer class name.
        Map.get_Layer(0).Visible = false;
        var layers = (JArray)Run("get_layers")["data"];
        Assert.Equal("parcels", (string)layers.Single()["name"]);
        Assert.Equal((false, "FeatureLayerClass"), ((bool)layers[0]["visible"], (string)layers[0]["type"]));
    }

    [Fact]
    public void Adds_and_removes_layers()
    {
        Success(Run("add_vector_layer", new { path = Path.Combine(_dir, "parcels.shp"), name = "Parcels 2026" }), "Layer 'Parcels 2026' added.");
        // The name parameter sets only the display name; the feature class alias stays the file's
        // base name.
        Assert.Equal("parcels", ((IFeatureLayer)Map.get_Layer(0)).FeatureClass.AliasName);
        Error(Run("add_vector_layer", new { path = Path.Combine(_dir, "none.shp") }),
            "add_vector_layer failed: Shapefile not found: " + Path.Combine(_dir, "none.shp"));
        // A path inside a .gdb folder takes a separate file-geodatabase branch, so only its
        // message prefix is checked.
        var gdb = Run("add_vector_layer", new { path = Path.Combine(_dir, "data.gdb", "roads") });
        Assert.StartsWith("add_vector_layer failed: File geodatabase", (string)gdb["message"]);
        // With no path, the required-parameter check answers before any file is looked at.
        Error(Run("add_vector_layer"), "'path' is required.");

        Success(Run("add_raster_layer", new { path = Path.Combine(_dir, "dem.tif") }), "Raster 'dem.tif' added.");
        Assert.StartsWith("add_raster_layer failed:", (string)Run("add_raster_layer", new { path = Path.Combine(_dir, "x.tif") })["message"]);
        // Each new layer goes in at index 0, so the raster added second is listed first.
        Assert.Equal(new[] { "dem.tif", "Parcels 2026" }, Enumerable.Range(0, Map.LayerCount).Select(i => Map.get_Layer(i).Name));

        // Removal matches the name without regard to case and echoes the name as given. The second
        // call then finds nothing.
        Success(Run("remove_layer", new { name = "PARCELS 2026" }), "Layer 'PARCELS 2026' removed.");
        Error(Run("remove_layer", new { name = "Parcels 2026" }), "Layer 'Parcels 2026' not found.");
        Assert.Equal(1, Map.LayerCount);
    }

    [Fact]
    public void Sets_layer_state()
    {
        AddParcels();
        Success(Run("add_raster_layer", new { path = Path.Combine(_dir, "dem.tif") }));
        // Index 1 because the raster added after the parcels went on top.
        var layer = (FeatureLayerClass)Map.get_Layer(1);

        Success(Run("set_layer_visibility", new { name = "parcels", visible = false }));
        Assert.False(layer.Visible);
        Success(Run("set_definition_query", new { layer = "parcels", query = "POP > 100" }), "Definition query set on 'parcels'.");
        Assert.Equal("POP > 100", layer.DefinitionExpression);
        // Leaving out query clears the expression instead of failing.
        Success(Run("set_definition_query", new { layer = "parcels" }), "Definition query cleared on 'parcels'.");
        // A raster layer has no definition query, so it is refused by name.
        Error(Run("set_definition_query", new { layer = "dem.tif", query = "x" }), "Layer 'dem.tif' does not support definition queries.");

        Success(Run("set_layer_transparency", new { name = "parcels", transparency = 40 }));
        Assert.Equal(40, layer.Transparency);
        // Both 101 and -1 are refused, so the range 0..100 is inclusive at each end.
        Error(Run("set_layer_transparency", new { name = "parcels", transparency = 101 }), "'transparency' must be between 0 and 100.");
        Error(Run("set_layer_transparency", new { name = "parcels", transparency = -1 }), "'transparency' must be between 0 and 100.");

        Success(Run("set_layer_color", new { name = "parcels", r = 10, g = 20, b = 30 }), "Color of 'parcels' set to RGB(10,20,30).");
        // The color is read through the simple renderer's fill symbol, which shows the command
        // changed the symbol the layer actually draws with.
        var color = (IRgbColor)((ISimpleFillSymbol)((ISimpleRenderer)layer.Renderer).Symbol).Color;
        Assert.Equal((10, 20, 30), (color.Red, color.Green, color.Blue));
        // StartsWith is used because the refusal message may carry more text after this sentence.
        Assert.StartsWith("Layer 'dem.tif' does not use a simple renderer.", (string)Run("set_layer_color", new { name = "dem.tif", r = 1, g = 2, b = 3 })["message"]);

        Success(Run("set_layer_labels", new { name = "parcels", enable = true }), "Labels on 'parcels' enabled.");
        Assert.True(layer.DisplayAnnotation);
        Error(Run("set_layer_labels", new { name = "dem.tif", enable = true }), "Layer 'dem.tif' does not support labels.");
    }

    [Fact]
    public void Navigates_by_extent_layer_scale_and_bookmark()
    {
        AddParcels();
        Success(Run("zoom_to_coordinates", new { xmin = 1, ymin = 2, xmax = 3, ymax = 4 }));
        var extent = Run("get_map_extent")["data"];
        // The extent comes back exactly as it was set, in xmin, ymin, xmax, ymax order.
        Assert.Equal(new[] { 1.0, 2, 3, 4 }, new[] { "xmin", "ymin", "xmax", "ymax" }.Select(k => (double)extent[k]));
        // Leaving out any single coordinate gives the same combined required message.
        Error(Run("zoom_to_coordinates", new { xmin = 1, ymin = 2, xmax = 3 }), "'xmin', 'ymin', 'xmax', 'ymax' are required.");

        Success(Run("zoom_to_layer", new { name = "parcels" }), "Zoomed to 'parcels'.");
        var zoomed = Run("get_map_extent")["data"];
        // The layer's envelope from the two squares is x 0..30 and top 15, so the zoom lands on it
        // with no margin.
        Assert.Equal((0.0, 30.0, 15.0), ((double)zoomed["xmin"], (double)zoomed["xmax"], (double)zoomed["ymax"]));

        Success(Run("set_map_scale", new { scale = 25000 }), "Map scale set to 1:25000.");
        Assert.Equal(25000, (double)Run("get_map_scale")["data"]["scale"]);
        // Zero is refused, so the scale must be strictly positive.
        Error(Run("set_map_scale", new { scale = 0 }), "'scale' must be a positive number (e.g. 50000 for 1:50,000).");

        var home = new EnvelopeClass();
        home.PutCoords(100, 200, 300, 400);
        ((IMapBookmarks)Map).AddBookmark(new AOIBookmarkClass { Name = "Home", Location = home });
        Assert.Equal(new[] { "Home" }, Run("get_map_bookmarks")["data"].ToObject<string[]>());
        // "home" matches "Home" without regard to case, and the message echoes the name as
        // requested.
        Success(Run("apply_bookmark", new { name = "home" }), "Applied bookmark 'home'.");
        // The extent's xmax of 300 comes from the bookmark envelope 100, 200, 300, 400.
        Assert.Equal(300.0, (double)Run("get_map_extent")["data"]["xmax"]);
        Error(Run("apply_bookmark", new { name = "Work" }), "Bookmark 'Work' not found.");
    }

    [Fact]
    public void Reads_the_schema_and_the_selection()
    {
        AddParcels();
        var schema = Run("get_layer_schema", new { name = "parcels" })["data"];
        Assert.Equal("esriGeometryPolygon", (string)schema["geometryType"]);
        // POP is written as N(10,0), which ArcMap reads as a double.
        Assert.Equal(new[] { "FID:esriFieldTypeOID", "Shape:esriFieldTypeGeometry", "NAME:esriFieldTypeString", "POP:esriFieldTypeDouble" },
            schema["fields"].Select(f => $"{f["name"]}:{f["type"]}"));

        // With no name the data is a plain array; with a name it is an object holding count and
        // features.
        Assert.Empty((JArray)Run("get_selected_features")["data"]);
        var none = Run("get_selected_features", new { name = "parcels" })["data"];
        Assert.Equal((0, 0), ((int)none["count"], ((JArray)none["features"]).Count));
        Error(Run("get_selected_features", new { name = "roads" }), "Layer 'roads' not found.");
    }

    [Fact]
    public void Lists_and_switches_data_frames()
    {
        // A second frame added to Maps leaves the focus on "Layers", which the isActive flags
        // show.
        Doc.Maps.Add(new MapClass { Name = "Inset" });
        var frames = (JArray)Run("list_data_frames")["data"];
        Assert.Equal(new[] { "Layers:True", "Inset:False" }, frames.Select(f => $"{f["name"]}:{f["isActive"]}"));
        // Matching is case-insensitive, and a successful switch changes the document's FocusMap.
        Success(Run("switch_data_frame", new { name = "inset" }), "Switched to data frame 'inset'.");
        Assert.Equal("Inset", Doc.FocusMap.Name);
        Error(Run("switch_data_frame", new { name = "Overview" }), "Data frame 'Overview' not found.");
    }

    [Fact]
    public void Hands_geoprocessing_to_the_geoprocessor_with_its_arguments_in_order()
    {
        // Executed is static and shared across tests, so it is cleared first to make this test's
        // calls the only entries.
        Geoprocessor.Executed.Clear();
        Success(Run("execute_geoprocessing", new { tool = "Buffer_analysis", args = new[] { "roads", "out.shp", "50 Meters" } }));
        Success(Run("apply_symbology", new { layer = "roads", lyr_path = "roads.lyr" }));
        Success(Run("select_by_attribute", new { layer = "roads", where_clause = "LANES > 2" }));
        // apply_symbology and select_by_attribute become management tools, and the selection
        // always uses NEW_SELECTION. The entries appear in call order, with arguments in their
        // given order.
        Assert.Equal(new[]
        {
            "Buffer_analysis(roads, out.shp, 50 Meters)",
            "ApplySymbologyFromLayer_management(roads, roads.lyr)",
            "SelectLayerByAttribute_management(roads, NEW_SELECTION, LANES > 2)",
        }, Geoprocessor.Executed.Select(e => $"{e.Tool}({string.Join(", ", e.Args)})"));
        Error(Run("execute_geoprocessing"), "'tool' is required.");
    }

    [Fact]
    public void Saves_only_a_document_that_has_a_file()
    {
        // Saving is refused until the document has a filename.
        Error(Run("save_project"), "Document has no filename yet. Save it manually first (File > Save).");
        AddParcels();
        Doc.DocumentFilename = Path.Combine(_dir, "project.mxd");
        Success(Run("save_project"), "Project saved: " + Doc.DocumentFilename);
        // The saved file's text lists the map's layers by name.
        Assert.Contains("Layer: parcels", File.ReadAllText(Doc.DocumentFilename));
    }

    [Fact]
    public void Lists_layout_elements_with_their_bounds()
    {
        var bounds = new EnvelopeClass();
        bounds.PutCoords(1, 2, 8, 3);
        ((IGraphicsContainer)Doc.PageLayout).AddElement(new TextElementClass { Text = "Title", Geometry = bounds }, 0);
        var element = Run("get_layout_elements")["data"].Single();
        Assert.Equal(("TextElementClass", "Title", 8.0), ((string)element["type"], (string)element["text"], (double)element["xmax"]));
    }

    [Fact]
    public void Answers_without_a_map_and_to_unknown_commands()
    {
        Error(Run("fly_to_moon"), "Unknown command: 'fly_to_moon'");
        var execute = typeof(McpServer).GetMethod("ExecuteCode", BindingFlags.NonPublic | BindingFlags.Static);
        // ExecuteCode is called directly; with no interpreter at its fixed path, the error names
        // that path.
        Error(JObject.Parse((string)execute.Invoke(null, new object[] { "print 1" })), @"Python 2.7 not found at C:\Python27\ArcGIS10.8\python.exe");
        // After Shutdown, map commands and document commands fail with different messages, while
        // get_project_info still succeeds.
        _extension.Shutdown();
        Error(Run("get_layers"), "No active map.");
        Error(Run("list_data_frames"), "No MXD document open.");
        Success(Run("get_project_info"));
    }

    [Fact]
    public async Task Execute_code_reads_a_script_that_writes_much_to_stderr_without_hanging()
    {
        // ArcGIS's Python path is relative under Mono, so a python3 launcher under that name plays it.
        string cwd = Environment.CurrentDirectory;
        // The working directory is process-wide, so it is changed only inside try and restored in
        // finally.
        Environment.CurrentDirectory = _dir;
        try
        {
            // Mono looks the name up as it is, then runs it with its backslashes turned to slashes.
            Directory.CreateDirectory("C:/Python27/ArcGIS10.8");
            foreach (string python in new[] { @"C:\Python27\ArcGIS10.8\python.exe", "C:/Python27/ArcGIS10.8/python.exe" })
                File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
            // chmod makes both launcher scripts executable, which needs a Unix host.
            Process.Start("chmod", "-R +x " + _dir).WaitForExit();
            var execute = typeof(McpServer).GetMethod("ExecuteCode", BindingFlags.NonPublic | BindingFlags.Static);
            // The script writes 300000 characters to stderr before its stdout line, so reading one
            // stream to the end before the other could leave the child blocked on a full pipe.
            // Task.Run lets the test stop waiting.
            var run = Task.Run(() => (string)execute.Invoke(null, new object[] { "import sys\nsys.stderr.write('x' * 300000)\nprint('done')" }));
            // If the 30-second delay finishes first, WhenAny returns the delay and the call is
            // taken as hung.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
            var data = JObject.Parse(await run)["data"];
            Assert.Equal(("done", 300000), ((string)data["stdout"], ((string)data["stderr"]).Length));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void Start_listens_on_the_port_and_Stop_frees_it()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released for the
        // server to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var button = new McpServerCmd();
        McpServer.Start(port);
        Assert.True(McpServer.IsRunning);
        // Start writes a non-empty token file whose path depends on the port.
        Assert.NotEmpty(File.ReadAllText(McpServer.TokenPath(port)));
        // Update refreshes the caption from the server's running state.
        button.Update();
        Assert.Equal("Stop MCP Server", button.Caption);
        using (var client = new TcpClient())
        {
            // Up to 50 tries 50 ms apart, about 2.5 seconds, in case the listener is not yet
            // accepting.
            for (int i = 0; !client.Connected && i < 50; i++)
                try { client.Connect(IPAddress.Loopback, port); } catch (SocketException) { Thread.Sleep(50); }
            Assert.True(client.Connected);
        }
        McpServer.Stop();
        Assert.False(McpServer.IsRunning);
        button.Update();
        Assert.Equal("Start MCP Server", button.Caption);
        // Binding the same port again succeeds only if Stop released the listener.
        var again = new TcpListener(IPAddress.Loopback, port);
        again.Start();
        again.Stop();
        // The token file is removed by hand, since nothing above deletes it.
        File.Delete(McpServer.TokenPath(port));
    }
}
