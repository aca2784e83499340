/*
 * Exposes ArcMap to local clients over a loopback TCP port: each connection sends one JSON line
 * holding a command, its params and a token, and gets one JSON line back whose status is "success"
 * or "error". Start creates a random token, writes it to a per-user file and launches the accept
 * loop, which hands each client to its own task. Once the token matches, execute_code runs as an
 * external Python script on that background task. Every other command is marshalled through the
 * dispatcher given to Initialize onto the UI thread, where ProcessCommand reads the focus map and
 * does the ArcObjects work. The helpers build layers, drive geoprocessing tools, convert attribute
 * values and format every reply through Ok and Err.
 */
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geoprocessing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LanviNia.Core
{
    /// <summary>
    /// All state is static, so one process hosts at most one server; the listener, cancellation
    /// source, dispatcher and token fields are shared by Start, Stop, the accept loop and every
    /// client task.
    /// </summary>
    internal static class McpServer
    {
        /// <summary>
        /// Created by ServerLoop on a thread-pool thread and stopped and nulled by Stop on the
        /// caller's thread; stopping it is what wakes the pending accept.
        /// </summary>
        private static TcpListener _listener;
        /// <summary>
        /// A fresh source is made on each Start; Stop cancels it, and the accept loop reads its
        /// token to tell a requested stop from a real socket failure.
        /// </summary>
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Null until Initialize runs; while it is null, every command except execute_code gets an
        /// error reply instead of being run.
        /// </summary>
        private static Dispatcher _uiDispatcher;
        /// <summary>
        /// Regenerated on each Start, so a client must reread the token file after every restart;
        /// requests are compared against it with exact string equality.
        /// </summary>
        private static string _token;
        /// <summary>
        /// The port number also names the token file, for example mcp_token_27173 under the
        /// per-user folder.
        /// </summary>
        public const int DefaultPort = 27173;

        /// <summary>
        /// This user's file holding the token that every request on the port must carry; the
        /// bridge reads it from there.
        /// </summary>
        internal static string TokenPath(int port) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeLixMTools", "mcp_token_" + port);
        /// <summary>
        /// Start sets this to true before the listener has bound the port, and ServerLoop sets it
        /// back to false when a socket error ends the loop without a stop request.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Must receive the UI thread's dispatcher; ProcessCommand is reached only through it,
        /// which keeps every ArcObjects call on that thread.
        /// </summary>
        internal static void Initialize(Dispatcher d)
        {
            _uiDispatcher = d;
        }

        public static void Start(int port = DefaultPort)
        {
            // A second Start while running is ignored, so changing the port needs a Stop first.
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            // 32 random bytes from the cryptographic generator; Base64 turns them into a
            // 44-character string, since 32 bytes fill 11 groups of four characters and end with
            // one '=' pad.
            var secret = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(secret);
            _token = Convert.ToBase64String(secret);
            string tokenPath = TokenPath(port);
            // CreateDirectory creates the per-user folder when it is missing and does nothing when
            // it exists; WriteAllText then overwrites any token left by an earlier run on the same
            // port.
            Directory.CreateDirectory(Path.GetDirectoryName(tokenPath));
            File.WriteAllText(tokenPath, _token);
            // The flag is raised before the loop starts; the loop task is discarded, so a bind
            // failure shows up only through the flag reset and the log entry in ServerLoop.
            IsRunning = true;
            _ = Task.Run(() => ServerLoop(_cts.Token, port));
            Logger.Log($"McpServer started on port {port}");
        }

        /// <summary>
        /// Stopping a server that is not running is a no-op.
        /// </summary>
        public static void Stop()
        {
            if (!IsRunning) return;
            // Clearing the flag first lets Start run again at once; cancelling the source marks
            // the coming socket exception as an expected stop.
            IsRunning = false;
            _cts?.Cancel();
            // The accept call is not given the cancellation token, so stopping the listener is
            // what ends the awaiting AcceptTcpClientAsync.
            _listener?.Stop();
            _listener = null;
            Logger.Log("McpServer stopped");
        }

        // ── Server loop ───────────────────────────────────────────────────────

        private static async Task ServerLoop(CancellationToken ct, int port)
        {
            // Binds to the loopback address only, so only processes on the same machine can
            // connect; every accepted client runs on its own task, so a slow client never holds up
            // the next accept.
            try
            {
                _listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                _listener.Start();
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    // The token passed to Task.Run only prevents a handler from starting after
                    // cancellation; handlers already running finish their request.
                    _ = Task.Run(() => HandleClient(client), ct);
                }
            }
            catch (SocketException ex)
            {
                // Stopped, or the port could not be bound: then the server is not running.
                if (ct.IsCancellationRequested) return;
                // A socket error with no stop request, such as the port already being in use,
                // leaves the server marked as not running so Start can be called again.
                IsRunning = false;
                Logger.Log("McpServer failed on port " + port, ex);
            }
        }

        private static async Task HandleClient(TcpClient client)
        {
            try
            {
                // The protocol is one request line and one response line per connection; the using
                // blocks then close writer, reader, stream and client in reverse order.
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false)))
                using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true })
                {
                    // ReadLineAsync returns null when the client closes without sending anything;
                    // that and an empty line both end the connection with no reply.
                    string line = await reader.ReadLineAsync();
                    if (string.IsNullOrEmpty(line)) return;

                    string response;
                    try
                    {
                        // Parse throws on text that is not a JSON object; the catch below turns
                        // that into an error reply carrying the parser's message.
                        JObject req = JObject.Parse(line);
                        // A missing command becomes an empty string, which falls through to the
                        // unknown-command reply; params that are absent or not an object are
                        // replaced by an empty object, so later lookups yield null.
                        string cmd = req["command"]?.ToString() ?? "";
                        JObject p = req["params"] as JObject ?? new JObject();

                        // Only a client that read this user's token file may send commands.
                        if (req["token"]?.ToString() != _token)
                            response = Err("Missing or wrong token.");
                        // execute_code runs Python on the background thread
                        else if (cmd == "execute_code")
                        {
                            // The script text must be non-empty; ExecuteCode blocks this client
                            // task until the script ends or times out, while other clients keep
                            // being served.
                            string code = p["code"]?.ToString();
                            response = string.IsNullOrEmpty(code)
                                ? Err("'code' is required.")
                                : ExecuteCode(code);
                        }
                        else
                        {
                            // All COM work must happen on the UI thread
                            if (_uiDispatcher != null)
                            {
                                // InvokeAsync queues ProcessCommand on the UI thread at Normal
                                // priority, and awaiting its Task frees this thread until ArcMap
                                // runs it; ProcessCommand catches its own exceptions, so the
                                // result is always a reply string.
                                response = await _uiDispatcher.InvokeAsync(
                                    () => ProcessCommand(cmd, p),
                                    System.Windows.Threading.DispatcherPriority.Normal).Task;
                            }
                            else
                            {
                                response = Err("MCP server not fully initialized (no UI dispatcher).");
                            }
                        }
                    }
                    catch (Exception ex) { response = Err(ex.Message); }

                    // Every path that gets past the empty-line check writes exactly one reply
                    // line; the empty catch below drops I/O errors from a client that has already
                    // gone, so the accept loop is unaffected.
                    await writer.WriteLineAsync(response);
                }
            }
            catch { }
        }

        // ── Command dispatcher ────────────────────────────────────────────────

        private static string ProcessCommand(string command, JObject p)
        {
            // Application, document and focus map are read afresh on every call, so each command
            // acts on whichever data frame is active at that moment; any of them may be null, and
            // each command that needs one checks it first.
            IApplication app = WeldeLixExtension.App;
            IMxDocument mxDoc = app?.Document as IMxDocument;
            IMap map = mxDoc?.FocusMap;

            // An exception thrown inside any case is caught below and reported with the command
            // name, for example "Exception in 'get_layers': " followed by the message.
            try
            {
                switch (command)
                {
                    // ── Basic ──────────────────────────────────────────────
                    case "ping":
                        return Ok("ArcGIS ArcMap MCP Add-In is responsive!");

                    case "get_project_info":
                        // An anonymous object picks the Ok(object) overload, so the values arrive
                        // under "data"; layerCount is 0 when there is no map.
                        return Ok(new
                        {
                            title = app?.Document?.Title ?? "(untitled)",
                            mapName = map?.Name,
                            layerCount = map?.LayerCount ?? 0
                        });

                    // ── Layers ─────────────────────────────────────────────
                    case "get_layers":
                    {
                        if (map == null) return Err("No active map.");
                        var layers = new List<object>();
                        // Layers are looked up through indexes 0 to LayerCount-1 of the focus map;
                        // the type field is GetType().Name of the returned object, not an
                        // ArcObjects layer-type property.
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            layers.Add(new { name = lyr.Name, visible = lyr.Visible, type = lyr.GetType().Name });
                        }
                        return Ok(layers);
                    }

                    case "add_vector_layer":
                    {
                        if (map == null) return Err("No active map.");
                        string path = p["path"]?.ToString();
                        if (string.IsNullOrEmpty(path)) return Err("'path' is required.");
                        // The name is optional; passing null makes AddVectorLayer fall back to the
                        // feature class alias.
                        string name = p["name"]?.ToString();
                        return AddVectorLayer(map, mxDoc, path, name);
                    }

                    case "add_raster_layer":
                    {
                        if (map == null) return Err("No active map.");
                        string path = p["path"]?.ToString();
                        if (string.IsNullOrEmpty(path)) return Err("'path' is required.");
                        return AddRasterLayer(map, mxDoc, path);
                    }

                    case "remove_layer":
                    {
                        if (map == null) return Err("No active map.");
                        string target = p["name"]?.ToString();
                        if (string.IsNullOrEmpty(target)) return Err("'name' is required.");
                        // Like every name lookup in this switch, the comparison ignores case and
                        // the first match wins, so only that layer is removed when several share a
                        // name.
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, target, StringComparison.OrdinalIgnoreCase))
                            {
                                map.DeleteLayer(lyr);
                                mxDoc?.ActiveView?.Refresh();
                                return Ok($"Layer '{target}' removed.");
                            }
                        }
                        return Err($"Layer '{target}' not found.");
                    }

                    case "zoom_to_layer":
                    {
                        if (map == null) return Err("No active map.");
                        string target = p["name"]?.ToString();
                        if (string.IsNullOrEmpty(target)) return Err("'name' is required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, target, StringComparison.OrdinalIgnoreCase))
                            {
                                var av = (IActiveView)map;
                                // The layer's AreaOfInterest becomes the view extent; Refresh then
                                // redraws at the new extent.
                                av.Extent = lyr.AreaOfInterest;
                                av.Refresh();
                                return Ok($"Zoomed to '{target}'.");
                            }
                        }
                        return Err($"Layer '{target}' not found.");
                    }

                    case "execute_geoprocessing":
                    {
                        string tool = p["tool"]?.ToString();
                        if (string.IsNullOrEmpty(tool)) return Err("'tool' is required.");
                        // args must be a JSON array whose items convert to strings; they reach the
                        // tool in the order given, and a missing array becomes an empty one.
                        string[] toolArgs = p["args"]?.ToObject<string[]>() ?? Array.Empty<string>();
                        return ExecuteGp(tool, toolArgs);
                    }

                    case "apply_symbology":
                    {
                        string layerName = p["layer"]?.ToString();
                        string lyrPath   = p["lyr_path"]?.ToString();
                        if (string.IsNullOrEmpty(layerName) || string.IsNullOrEmpty(lyrPath))
                            return Err("'layer' and 'lyr_path' are required.");
                        // Only the layer name and the .lyr path are handed on; the geoprocessing
                        // tool resolves the name itself.
                        return ApplySymbology(layerName, lyrPath);
                    }

                    case "save_project":
                    {
                        // Saving needs the IMapDocument view of the document; a document without
                        // one is reported instead of cast.
                        if (mxDoc == null) return Err("No MXD document open.");
                        var smd = mxDoc as IMapDocument;
                        if (smd == null) return Err("Cannot obtain IMapDocument interface.");
                        // Fail clearly if the document has never been saved,
                        // rather than passing null and getting a cryptic ArcGIS error
                        if (string.IsNullOrEmpty(smd.DocumentFilename))
                            return Err("Document has no filename yet. Save it manually first (File > Save).");
                        // Save(false, false) writes to the existing DocumentFilename checked
                        // above.
                        smd.Save(false, false);
                        return Ok($"Project saved: {smd.DocumentFilename}");
                    }

                    // ── More layer operations ─────────────────────────────

                    case "set_layer_visibility":
                    {
                        if (map == null) return Err("No active map.");
                        string lName  = p["name"]?.ToString();
                        // ToObject<bool> throws on a value it cannot convert; the outer catch
                        // reports that as an exception in set_layer_visibility.
                        bool?  visible = p["visible"]?.ToObject<bool>();
                        if (string.IsNullOrEmpty(lName) || visible == null)
                            return Err("'name' and 'visible' are required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                lyr.Visible = visible.Value;
                                mxDoc?.ActiveView?.Refresh();
                                return Ok($"Layer '{lName}' visibility set to {visible.Value}.");
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    case "get_map_extent":
                    {
                        if (map == null) return Err("No active map.");
                        IEnvelope env = ((IActiveView)map).Extent;
                        // FactoryCode is the spatial reference's well-known ID; 0 is returned both
                        // when the extent has no spatial reference and when the reference itself
                        // reports 0.
                        int srid = env.SpatialReference?.FactoryCode ?? 0;
                        return Ok(new { xmin = env.XMin, ymin = env.YMin, xmax = env.XMax, ymax = env.YMax, spatialReference = srid });
                    }

                    case "zoom_to_coordinates":
                    {
                        if (map == null) return Err("No active map.");
                        double? xmin = p["xmin"]?.ToObject<double>();
                        double? ymin = p["ymin"]?.ToObject<double>();
                        double? xmax = p["xmax"]?.ToObject<double>();
                        double? ymax = p["ymax"]?.ToObject<double>();
                        if (xmin == null || ymin == null || xmax == null || ymax == null)
                            return Err("'xmin', 'ymin', 'xmax', 'ymax' are required.");
                        IEnvelope env = new EnvelopeClass();
                        // PutCoords takes xmin, ymin, xmax, ymax in that order; the envelope is
                        // set on the view and the map redraws at once.
                        env.PutCoords(xmin.Value, ymin.Value, xmax.Value, ymax.Value);
                        var av = (IActiveView)map;
                        av.Extent = env;
                        av.Refresh();
                        return Ok("Zoomed to coordinates.");
                    }

                    case "select_by_attribute":
                    {
                        string layer       = p["layer"]?.ToString();
                        // The where clause defaults to an empty string and the selection type to
                        // NEW_SELECTION; neither is checked here, and the tool reports bad values
                        // as an exception.
                        string whereClause = p["where_clause"]?.ToString() ?? "";
                        string selType     = p["selection_type"]?.ToString() ?? "NEW_SELECTION";
                        if (string.IsNullOrEmpty(layer)) return Err("'layer' is required.");
                        return SelectByAttribute(layer, whereClause, selType);
                    }

                    case "set_definition_query":
                    {
                        if (map == null) return Err("No active map.");
                        string lName = p["layer"]?.ToString();
                        string query = p["query"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(lName)) return Err("'layer' is required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var def = lyr as IFeatureLayerDefinition;
                                if (def == null) return Err($"Layer '{lName}' does not support definition queries.");
                                // An empty query clears the layer's filter; a query such as POP >
                                // 1000 limits which features the layer draws and returns.
                                def.DefinitionExpression = query;
                                mxDoc?.ActiveView?.Refresh();
                                return Ok(string.IsNullOrEmpty(query)
                                    ? $"Definition query cleared on '{lName}'."
                                    : $"Definition query set on '{lName}'.");
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    case "get_map_bookmarks":
                    {
                        if (map == null) return Err("No active map.");
                        var mbm = map as IMapBookmarks;
                        if (mbm == null) return Err("Cannot access map bookmarks.");
                        var bkNames = new List<string>();
                        // The enumerator is reset before walking because it may be shared and
                        // already advanced; Next returns null after the last bookmark.
                        var bookmarks = mbm.Bookmarks;
                        bookmarks.Reset();
                        object bkItem;
                        while ((bkItem = bookmarks.Next()) != null)
                            bkNames.Add(((ESRI.ArcGIS.Carto.ISpatialBookmark)bkItem).Name);
                        return Ok(bkNames);
                    }

                    case "apply_bookmark":
                    {
                        if (map == null) return Err("No active map.");
                        string bkName = p["name"]?.ToString();
                        if (string.IsNullOrEmpty(bkName)) return Err("'name' is required.");
                        var mbm = map as IMapBookmarks;
                        if (mbm == null) return Err("Cannot access map bookmarks.");
                        var av = (IActiveView)map;
                        var bookmarks = mbm.Bookmarks;
                        bookmarks.Reset();
                        object bkItem;
                        while ((bkItem = bookmarks.Next()) != null)
                        {
                            var bk = (ESRI.ArcGIS.Carto.ISpatialBookmark)bkItem;
                            if (string.Equals(bk.Name, bkName, StringComparison.OrdinalIgnoreCase))
                            {
                                // ZoomTo sets the view extent to the bookmark's area, and Refresh
                                // redraws it.
                                bk.ZoomTo(av);
                                av.Refresh();
                                return Ok($"Applied bookmark '{bkName}'.");
                            }
                        }
                        return Err($"Bookmark '{bkName}' not found.");
                    }

                    case "get_layer_schema":
                    {
                        if (map == null) return Err("No active map.");
                        string lName = p["name"]?.ToString();
                        if (string.IsNullOrEmpty(lName)) return Err("'name' is required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var fl = lyr as IFeatureLayer;
                                if (fl?.FeatureClass == null) return Err($"Layer '{lName}' is not a feature layer.");
                                // Each field reports its esriFieldType name, for example
                                // esriFieldTypeString, together with its alias and length; the
                                // geometry type comes from the class's ShapeType.
                                IFields classFields = fl.FeatureClass.Fields;
                                var fields = new List<object>();
                                for (int f = 0; f < classFields.FieldCount; f++)
                                {
                                    IField fld = classFields.get_Field(f);
                                    fields.Add(new { name = fld.Name, alias = fld.AliasName, type = fld.Type.ToString(), length = fld.Length });
                                }
                                return Ok(new { layerName = lName, geometryType = fl.FeatureClass.ShapeType.ToString(), fields });
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    // ── Selection ─────────────────────────────────────────

                    case "get_selected_features":
                    {
                        if (map == null) return Err("No active map.");
                        string lName   = p["name"]?.ToString();
                        // Up to 100 features are returned when max_features is absent.
                        int maxFeats   = p["max_features"]?.ToObject<int>() ?? 100;

                        // Without a layer name the reply is a summary of every layer holding a
                        // selection: name and count, no attribute values.
                        if (string.IsNullOrEmpty(lName))
                        {
                            var allSel = new List<object>();
                            for (int i = 0; i < map.LayerCount; i++)
                            {
                                ILayer lyr = map.get_Layer(i);
                                var sel = lyr as IFeatureSelection;
                                if (sel != null && sel.SelectionSet.Count > 0)
                                    allSel.Add(new { layerName = lyr.Name, count = sel.SelectionSet.Count });
                            }
                            return Ok(allSel);
                        }

                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var sel = lyr as IFeatureSelection;
                                if (sel == null) return Err($"Layer '{lName}' does not support selections.");
                                ISelectionSet selSet = sel.SelectionSet;
                                if (selSet.Count == 0)
                                    return Ok(new { layerName = lName, count = 0, features = new List<object>() });

                                // A null filter returns every selected row; passing false for
                                // recycling gives each row its own object.
                                selSet.Search(null, false, out ICursor cursor);
                                var features = new List<object>();
                                int cnt = 0;
                                IRow row;
                                // NextRow runs before the count is tested, so once maxFeats is
                                // reached one more row is fetched and dropped; with maxFeats 0 or
                                // below, features stays empty while count still reports the whole
                                // selection.
                                while ((row = cursor.NextRow()) != null && cnt < maxFeats)
                                {
                                    var attrs = new Dictionary<string, object>();
                                    for (int f = 0; f < row.Fields.FieldCount; f++)
                                    {
                                        IField fld = row.Fields.get_Field(f);
                                        // Geometry and blob fields are skipped, so only attribute
                                        // values are returned, never shapes.
                                        if (fld.Type != esriFieldType.esriFieldTypeGeometry && fld.Type != esriFieldType.esriFieldTypeBlob)
                                            attrs[fld.Name] = SafeAttr(row.get_Value(f));
                                    }
                                    features.Add(attrs);
                                    cnt++;
                                }
                                // The cursor is released at once so its COM resources do not wait
                                // for garbage collection.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
                                // count is the full selection size, not the number listed: with
                                // 250 selected and the default limit, count is 250 and features
                                // holds 100.
                                return Ok(new { layerName = lName, count = selSet.Count, features });
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    case "get_layer_features":
                    {
                        if (map == null) return Err("No active map.");
                        string lName   = p["name"]?.ToString();
                        string where   = p["where_clause"]?.ToString();
                        int maxFeats   = p["max_features"]?.ToObject<int>() ?? 100;
                        if (string.IsNullOrEmpty(lName)) return Err("'name' is required.");

                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var fl = lyr as IFeatureLayer;
                                if (fl?.FeatureClass == null) return Err($"Layer '{lName}' is not a feature layer.");

                                IQueryFilter qf = new QueryFilterClass();
                                // With no where clause the filter has no clause and matches every
                                // feature.
                                if (!string.IsNullOrEmpty(where)) qf.WhereClause = where;

                                // The search runs on the feature class itself, not through the
                                // layer, so it answers the where clause alone, whatever the
                                // layer's definition query or selection.
                                IFeatureCursor cursor = fl.FeatureClass.Search(qf, false);
                                var features = new List<object>();
                                int cnt = 0;
                                IFeature feat;
                                while ((feat = cursor.NextFeature()) != null && cnt < maxFeats)
                                {
                                    var attrs = new Dictionary<string, object>();
                                    for (int f = 0; f < feat.Fields.FieldCount; f++)
                                    {
                                        IField fld = feat.Fields.get_Field(f);
                                        if (fld.Type != esriFieldType.esriFieldTypeGeometry && fld.Type != esriFieldType.esriFieldTypeBlob)
                                            attrs[fld.Name] = SafeAttr(feat.get_Value(f));
                                    }
                                    features.Add(attrs);
                                    cnt++;
                                }
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
                                // Here count is the number of features returned, at most maxFeats,
                                // not the total that match.
                                return Ok(new { layerName = lName, count = features.Count, features });
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    // ── Data frames ───────────────────────────────────────

                    case "list_data_frames":
                    {
                        if (mxDoc == null) return Err("No MXD document open.");
                        IMaps maps = mxDoc.Maps;
                        var result = new List<object>();
                        for (int i = 0; i < maps.Count; i++)
                        {
                            IMap m = maps[i];
                            // isActive is decided by name equality with the focus map, so every
                            // frame sharing that map's name is marked active.
                            result.Add(new { name = m.Name, layerCount = m.LayerCount, isActive = m.Name == map?.Name });
                        }
                        return Ok(result);
                    }

                    case "switch_data_frame":
                    {
                        if (mxDoc == null) return Err("No MXD document open.");
                        string targetName = p["name"]?.ToString();
                        if (string.IsNullOrEmpty(targetName)) return Err("'name' is required.");
                        IMaps maps = mxDoc.Maps;
                        for (int i = 0; i < maps.Count; i++)
                        {
                            IMap m = maps[i];
                            if (string.Equals(m.Name, targetName, StringComparison.OrdinalIgnoreCase))
                            {
                                ((dynamic)mxDoc).FocusMap = m;
                                mxDoc.ActiveView?.Refresh();
                                return Ok($"Switched to data frame '{targetName}'.");
                            }
                        }
                        return Err($"Data frame '{targetName}' not found.");
                    }

                    // ── Scale ─────────────────────────────────────────────

                    case "get_map_scale":
                    {
                        if (map == null) return Err("No active map.");
                        return Ok(new { scale = map.MapScale });
                    }

                    case "set_map_scale":
                    {
                        if (map == null) return Err("No active map.");
                        double? scale = p["scale"]?.ToObject<double>();
                        // Zero and negative scales are rejected; a value that cannot convert to a
                        // number throws and is caught by the outer handler.
                        if (scale == null || scale <= 0)
                            return Err("'scale' must be a positive number (e.g. 50000 for 1:50,000).");
                        // MapScale is the scale denominator: 50000 sets 1:50,000, and the reply
                        // reads "Map scale set to 1:50000."
                        map.MapScale = scale.Value;
                        mxDoc?.ActiveView?.Refresh();
                        return Ok($"Map scale set to 1:{scale.Value}.");
                    }

                    // ── Layout ────────────────────────────────────────────

                    case "get_layout_elements":
                    {
                        if (mxDoc == null) return Err("No MXD document open.");
                        IPageLayout pl = mxDoc.PageLayout;
                        if (pl == null) return Err("No page layout available.");
                        // The page layout is read both as a graphics container, to walk its
                        // elements, and as an active view, to get the display that QueryBounds
                        // needs.
                        IGraphicsContainer container = (IGraphicsContainer)pl;
                        IDisplay display = ((IActiveView)pl).ScreenDisplay;
                        // Reset puts the container's enumeration at the first element; Next
                        // returns null after the last.
                        container.Reset();
                        var elements = new List<object>();
                        IElement elem;
                        while ((elem = container.Next()) != null)
                        {
                            string type = elem.GetType().Name;
                            // text is filled only for text elements and is null for every other
                            // kind.
                            string text = (elem as ESRI.ArcGIS.Carto.ITextElement)?.Text;
                            var bounds = new ESRI.ArcGIS.Geometry.EnvelopeClass();
                            // A failure while measuring one element is swallowed, so that element
                            // keeps its fresh envelope and the listing goes on.
                            try { elem.QueryBounds(display, bounds); } catch { }
                            elements.Add(new {
                                type,
                                text,
                                xmin = bounds.XMin, ymin = bounds.YMin,
                                xmax = bounds.XMax, ymax = bounds.YMax
                            });
                        }
                        return Ok(elements);
                    }

                    case "set_layer_transparency":
                    {
                        if (map == null) return Err("No active map.");
                        string lName    = p["name"]?.ToString();
                        int?   transIn  = p["transparency"]?.ToObject<int>();
                        if (string.IsNullOrEmpty(lName) || transIn == null)
                            return Err("'name' and 'transparency' are required.");
                        // The 0 to 100 range is checked before the cast, so the value always fits
                        // in a short.
                        if (transIn < 0 || transIn > 100) return Err("'transparency' must be between 0 and 100.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var effects = lyr as ESRI.ArcGIS.Carto.ILayerEffects;
                                if (effects == null) return Err($"Layer '{lName}' does not support transparency.");
                                effects.Transparency = (short)transIn.Value;
                                mxDoc?.ActiveView?.Refresh();
                                return Ok($"Transparency of '{lName}' set to {transIn}%.");
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    case "set_layer_color":
                    {
                        if (map == null) return Err("No active map.");
                        string lName = p["name"]?.ToString();
                        int?   r     = p["r"]?.ToObject<int>();
                        int?   g     = p["g"]?.ToObject<int>();
                        int?   b     = p["b"]?.ToObject<int>();
                        if (string.IsNullOrEmpty(lName) || r == null || g == null || b == null)
                            return Err("'name', 'r', 'g', 'b' are required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var geoLyr   = lyr as ESRI.ArcGIS.Carto.IGeoFeatureLayer;
                                // Only simple renderers are recolored; classified or unique-value
                                // renderers fail the cast and get an error pointing at
                                // apply_symbology.
                                var renderer = geoLyr?.Renderer as ESRI.ArcGIS.Carto.ISimpleRenderer;
                                if (renderer == null) return Err($"Layer '{lName}' does not use a simple renderer. Use apply_symbology for classified renderers.");
                                var newColor = new ESRI.ArcGIS.Display.RgbColorClass();
                                newColor.Red   = r.Value;
                                newColor.Green = g.Value;
                                newColor.Blue  = b.Value;
                                var sym = renderer.Symbol;
                                // The symbol is tried as fill, then line, then marker, and the
                                // first match takes the new color; any other symbol type returns
                                // an error with nothing changed.
                                var fill = sym as ESRI.ArcGIS.Display.ISimpleFillSymbol;
                                if (fill != null) { fill.Color = newColor; }
                                else
                                {
                                    var line = sym as ESRI.ArcGIS.Display.ISimpleLineSymbol;
                                    if (line != null) { line.Color = newColor; }
                                    else
                                    {
                                        var mark = sym as ESRI.ArcGIS.Display.ISimpleMarkerSymbol;
                                        if (mark != null) { mark.Color = newColor; }
                                        else return Err($"Layer '{lName}' uses an unsupported symbol type.");
                                    }
                                }
                                // The edited symbol is written back to the renderer before the
                                // view is refreshed.
                                renderer.Symbol = sym;
                                mxDoc?.ActiveView?.Refresh();
                                return Ok($"Color of '{lName}' set to RGB({r},{g},{b}).");
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    case "set_layer_labels":
                    {
                        if (map == null) return Err("No active map.");
                        string lName  = p["name"]?.ToString();
                        bool?  enable = p["enable"]?.ToObject<bool>();
                        if (string.IsNullOrEmpty(lName) || enable == null)
                            return Err("'name' and 'enable' are required.");
                        for (int i = 0; i < map.LayerCount; i++)
                        {
                            ILayer lyr = map.get_Layer(i);
                            if (string.Equals(lyr.Name, lName, StringComparison.OrdinalIgnoreCase))
                            {
                                var geoLyr = lyr as ESRI.ArcGIS.Carto.IGeoFeatureLayer;
                                if (geoLyr == null) return Err($"Layer '{lName}' does not support labels.");
                                // DisplayAnnotation switches the layer's labels on or off, keeping
                                // the label settings the layer already has.
                                geoLyr.DisplayAnnotation = enable.Value;
                                mxDoc?.ActiveView?.Refresh();
                                return Ok($"Labels on '{lName}' {(enable.Value ? "enabled" : "disabled")}.");
                            }
                        }
                        return Err($"Layer '{lName}' not found.");
                    }

                    default:
                        // Command names are compared exactly, including case, so a name spelled in
                        // other case ends here.
                        return Err($"Unknown command: '{command}'");
                }
            }
            catch (Exception ex)
            {
                return Err($"Exception in '{command}': {ex.Message}");
            }
        }

        // ── Layer helpers ─────────────────────────────────────────────────────

        private static string AddVectorLayer(IMap map, IMxDocument mxDoc, string path, string layerName)
        {
            // Only a path ending in ".shp" (any case) is opened as a shapefile; every other path
            // is treated as a feature class inside a file geodatabase.
            try
            {
                IFeatureClass featureClass;

                if (path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                {
                    // Shapefile path: C:\folder\name.shp
                    string folder   = Path.GetDirectoryName(path);
                    // C:\data\roads.shp gives the workspace folder C:\data and the feature class
                    // roads.
                    string fileName = Path.GetFileNameWithoutExtension(path);
                    var wsFactory   = new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass();
                    IWorkspace ws   = wsFactory.OpenFromFile(folder, 0);
                    IFeatureWorkspace fws = (IFeatureWorkspace)ws;
                    featureClass    = fws.OpenFeatureClass(fileName);
                }
                else
                {
                    // FGDB path: C:\folder\data.gdb\feature_class
                    // Last segment is the feature class name, everything before is the gdb folder.
                    string gdbFolder = Path.GetDirectoryName(path);
                    // C:\data\city.gdb\parcels gives the geodatabase C:\data\city.gdb and the
                    // feature class parcels.
                    string fcName    = Path.GetFileName(path);
                    var wsFactory    = new ESRI.ArcGIS.DataSourcesGDB.FileGDBWorkspaceFactoryClass();
                    IWorkspace ws    = wsFactory.OpenFromFile(gdbFolder, 0);
                    IFeatureWorkspace fws = (IFeatureWorkspace)ws;
                    featureClass     = fws.OpenFeatureClass(fcName);
                }

                var featureLayer = new FeatureLayerClass();
                featureLayer.FeatureClass = featureClass;
                // Without a requested name the layer takes the feature class alias.
                string name = string.IsNullOrEmpty(layerName) ? featureClass.AliasName : layerName;
                featureLayer.Name = name;
                // AddLayer runs only after the class has opened, so a failed open leaves the map
                // unchanged.
                map.AddLayer(featureLayer);
                mxDoc.ActiveView?.Refresh();

                return Ok($"Layer '{name}' added.");
            }
            catch (Exception ex)
            {
                // Errors from opening the workspace or the class come back prefixed with the
                // command name.
                return Err($"add_vector_layer failed: {ex.Message}");
            }
        }

        private static string AddRasterLayer(IMap map, IMxDocument mxDoc, string path)
        {
            try
            {
                var rasterLayer = new RasterLayerClass();
                // CreateFromFilePath opens the raster; if it throws, the catch below replies and
                // nothing is added to the map.
                rasterLayer.CreateFromFilePath(path);
                map.AddLayer(rasterLayer);
                mxDoc.ActiveView?.Refresh();
                // The reply names only the file part of the path: C:\img\dem.tif is reported as
                // 'dem.tif'.
                return Ok($"Raster '{Path.GetFileName(path)}' added.");
            }
            catch (Exception ex)
            {
                return Err($"add_raster_layer failed: {ex.Message}");
            }
        }

        private static string ExecuteGp(string tool, string[] args)
        {
            try
            {
                // A new Geoprocessor is built for every call; OverwriteOutput set to true lets the
                // tool replace outputs that already exist.
                var gp = new ESRI.ArcGIS.Geoprocessor.Geoprocessor();
                gp.OverwriteOutput = true;
                var varArray = new ESRI.ArcGIS.esriSystem.VarArrayClass();
                // Arguments go to the tool as strings in the given order, so each value must sit
                // at the position the tool expects.
                foreach (string arg in args) varArray.Add(arg);
                gp.Execute(tool, varArray, null);
                return Ok($"Tool '{tool}' executed.");
            }
            catch (Exception ex)
            {
                return Err($"execute_geoprocessing failed: {ex.Message}");
            }
        }

        private static string ApplySymbology(string layerName, string lyrPath)
        {
            try
            {
                var gp = new ESRI.ArcGIS.Geoprocessor.Geoprocessor();
                gp.OverwriteOutput = true;
                var varArray = new ESRI.ArcGIS.esriSystem.VarArrayClass();
                varArray.Add(layerName);
                varArray.Add(lyrPath);
                // The tool takes the target layer first and the symbology layer file second,
                // matching the order added above.
                gp.Execute("ApplySymbologyFromLayer_management", varArray, null);
                return Ok($"Symbology applied to '{layerName}'.");
            }
            catch (Exception ex)
            {
                return Err($"apply_symbology failed: {ex.Message}");
            }
        }

        private static string ExecuteCode(string code)
        {
            // The interpreter path is fixed; when it is missing the reply is an error before any
            // script file is written.
            const string pythonPath = @"C:\Python27\ArcGIS10.8\python.exe";
            // Write script to a temp file of its own so multi-line code works correctly and
            // concurrent requests do not share it
            string tmp = Path.Combine(Path.GetTempPath(), "weldelix_mcp_exec_" + Guid.NewGuid().ToString("N") + ".py");
            try
            {
                if (!File.Exists(pythonPath))
                    return Err("Python 2.7 not found at " + pythonPath);

                File.WriteAllText(tmp, code, new System.Text.UTF8Encoding(false));

                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = "\"" + tmp + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding  = System.Text.Encoding.UTF8
                };
                // PYTHONIOENCODING makes Python write its output as UTF-8, matching the decoding
                // set on both redirected streams.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

                using (var proc = Process.Start(psi))
                {
                    // Both pipes are read while the script runs, so neither fills up and the
                    // timeout applies.
                    Task<string> stdoutRead = proc.StandardOutput.ReadToEndAsync();
                    Task<string> stderrRead = proc.StandardError.ReadToEndAsync();

                    // The script gets 60000 ms, that is 60 seconds; past that it is killed and an
                    // error returned, and the finally block still deletes the script.
                    if (!proc.WaitForExit(60000))
                    {
                        proc.Kill();
                        return Err("Script timed out after 60s.");
                    }
                    // Result waits until the pipe closes, which follows the process exit, so all
                    // output has been read.
                    string stdout = stdoutRead.Result;
                    string stderr = stderrRead.Result;

                    // A non-zero exit code returns only stderr; anything the script printed to
                    // stdout is dropped.
                    if (proc.ExitCode != 0)
                        return Err("Script failed:\n" + stderr);

                    // On success both streams come back trimmed of surrounding whitespace.
                    return Ok(new { stdout = stdout.Trim(), stderr = stderr.Trim() });
                }
            }
            catch (Exception ex)
            {
                return Err("execute_code failed: " + ex.Message);
            }
            finally { File.Delete(tmp); }
        }

        private static string SelectByAttribute(string layerName, string whereClause, string selType)
        {
            try
            {
                var gp = new ESRI.ArcGIS.Geoprocessor.Geoprocessor();
                gp.OverwriteOutput = true;
                var varArray = new ESRI.ArcGIS.esriSystem.VarArrayClass();
                varArray.Add(layerName);
                varArray.Add(selType);            // selection_type first
                varArray.Add(whereClause);        // where_clause second
                // The layer name is resolved by the tool; a name it cannot find surfaces as an
                // exception reported with the command prefix.
                gp.Execute("SelectLayerByAttribute_management", varArray, null);
                return Ok($"Selection applied to '{layerName}'.");
            }
            catch (Exception ex)
            {
                return Err($"select_by_attribute failed: {ex.Message}");
            }
        }

        private static object SafeAttr(object val)
        {
            // Null and DBNull both become JSON null.
            if (val == null || val is DBNull) return null;
            // Dates are written in the round-trip "o" format, which keeps the full date, time and
            // any offset.
            if (val is DateTime dt) return dt.ToString("o");
            // Only these types are returned unchanged; any other type, such as a short or a Guid,
            // falls to ToString and is serialized as a JSON string, so a short 7 arrives as "7".
            if (val is bool || val is int || val is long || val is double || val is float || val is decimal || val is string) return val;
            return val.ToString();
        }

        /// <summary>
        /// An argument whose compile-time type is not string, such as a list or an anonymous
        /// object, lands here and is nested under "data": Ok(new { scale = 5000 }) gives
        /// {"status":"success","data":{"scale":5000}}.
        /// </summary>
        private static string Ok(object data) =>
            JsonConvert.SerializeObject(new { status = "success", data });

        /// <summary>
        /// A string argument picks this overload and goes under "message": Ok("x") gives
        /// {"status":"success","message":"x"}.
        /// </summary>
        private static string Ok(string message) =>
            JsonConvert.SerializeObject(new { status = "success", message });

        /// <summary>
        /// Every failure reply has this shape, so a client can tell the outcome by the status field
        /// alone.
        /// </summary>
        private static string Err(string message) =>
            JsonConvert.SerializeObject(new { status = "error", message });
    }
}
