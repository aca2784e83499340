# /// script
# requires-python = ">=3.8"
# dependencies = []
# ///
"""MCP server (stdio) that hands an MCP client's tool calls to the WeldeLix Tools add-in in ArcMap.

Run it from the add-in's mcp_server folder with:  uv run arcgis_mcp_server.py [--port PORT]
Each tool call goes to the add-in's MCP server on 127.0.0.1 (port 27173 unless given) as one JSON
line {"command", "params", "token"}, and the add-in's one-line JSON answer comes back as the tool's
result. The token is the one the add-in wrote for this port, at its start, to this user's
WeldeLixMTools folder in the local application data.
"""
import json
import os
import socket
import sys

PORT = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 27173
TOKEN_FILE = os.path.join(os.environ.get("LOCALAPPDATA") or os.path.expanduser("~/.local/share"),
                          "WeldeLixMTools", "mcp_token_%d" % PORT)

# name: (description, parameters); a parameter is name:type, and a trailing ! makes it required.
TOOLS = {
    "ping": ("Check that ArcMap and the add-in answer.", ""),
    "get_project_info": ("Title of the open document, name of the active map and its layer count.", ""),
    "get_layers": ("Layers of the active map with their visibility and type.", ""),
    "add_vector_layer": ("Add a shapefile (.shp) or a file geodatabase feature class to the active map.",
                         "path:string! name:string"),
    "add_raster_layer": ("Add a raster file to the active map.", "path:string!"),
    "remove_layer": ("Remove a layer from the active map.", "name:string!"),
    "zoom_to_layer": ("Zoom the active map to a layer.", "name:string!"),
    "execute_geoprocessing": ("Run a geoprocessing tool, such as Buffer_analysis, with its arguments in order.",
                              "tool:string! args:array"),
    "apply_symbology": ("Apply the symbology of a .lyr file to a layer.", "layer:string! lyr_path:string!"),
    "save_project": ("Save the open document to its file.", ""),
    "set_layer_visibility": ("Show or hide a layer.", "name:string! visible:boolean!"),
    "get_map_extent": ("Extent of the active map and its spatial reference code.", ""),
    "zoom_to_coordinates": ("Zoom the active map to an extent.",
                            "xmin:number! ymin:number! xmax:number! ymax:number!"),
    "select_by_attribute": ("Select a layer's features with a where clause (NEW_SELECTION unless another type is given).",
                            "layer:string! where_clause:string selection_type:string"),
    "set_definition_query": ("Set a layer's definition query; an empty query clears it.", "layer:string! query:string"),
    "get_map_bookmarks": ("Names of the active map's bookmarks.", ""),
    "apply_bookmark": ("Zoom the active map to a bookmark.", "name:string!"),
    "get_layer_schema": ("Geometry type and fields of a feature layer.", "name:string!"),
    "get_selected_features": ("Selection counts of all layers, or the selected features of one layer.",
                              "name:string max_features:integer"),
    "get_layer_features": ("Attributes of a feature layer's features, optionally filtered by a where clause.",
                           "name:string! where_clause:string max_features:integer"),
    "list_data_frames": ("Data frames of the document, with the active one marked.", ""),
    "switch_data_frame": ("Make a data frame the active one.", "name:string!"),
    "get_map_scale": ("Scale of the active map.", ""),
    "set_map_scale": ("Set the scale of the active map (50000 for 1:50,000).", "scale:number!"),
    "get_layout_elements": ("Elements of the page layout with their text and bounds.", ""),
    "set_layer_transparency": ("Set a layer's transparency, 0 to 100.", "name:string! transparency:integer!"),
    "set_layer_color": ("Set the colour of a layer drawn with a simple renderer.",
                        "name:string! r:integer! g:integer! b:integer!"),
    "set_layer_labels": ("Turn a layer's labels on or off.", "name:string! enable:boolean!"),
    "execute_code": ("Run Python 2.7 code with ArcGIS's Python (arcpy) and return its output.", "code:string!"),
}


def tool_list():
    tools = []
    for name, (description, params) in TOOLS.items():
        schema = {"type": "object", "properties": {}, "required": []}
        for spec in params.split():
            pname, ptype = spec.rstrip("!").split(":")
            schema["properties"][pname] = {"type": ptype, "items": {"type": "string"}} if ptype == "array" else {"type": ptype}
            if spec.endswith("!"):
                schema["required"].append(pname)
        tools.append({"name": name, "description": description, "inputSchema": schema})
    return tools


def call_addin(command, params):
    """Sends one command line to the add-in and returns its answer line."""
    with open(TOKEN_FILE) as f:
        token = f.read().strip()
    with socket.create_connection(("127.0.0.1", PORT), timeout=120) as conn:
        conn.sendall((json.dumps({"command": command, "params": params, "token": token}) + "\n").encode("utf-8"))
        answer = b""
        while not answer.endswith(b"\n"):
            chunk = conn.recv(65536)
            if not chunk:
                break
            answer += chunk
    return answer.decode("utf-8").strip()


def succeeded(answer):
    try:
        return json.loads(answer).get("status") == "success"
    except ValueError:
        return False


def handle(request):
    method, params = request.get("method"), request.get("params") or {}
    if method == "initialize":
        return {"protocolVersion": params.get("protocolVersion", "2024-11-05"),
                "capabilities": {"tools": {}},
                "serverInfo": {"name": "weldelix-arcmap", "version": "1.0.1"}}
    if method == "ping":
        return {}
    if method == "tools/list":
        return {"tools": tool_list()}
    if method == "tools/call":
        name = params.get("name")
        if name not in TOOLS:
            raise LookupError("Unknown tool: %s" % name)
        try:
            answer = call_addin(name, params.get("arguments") or {})
        except OSError as ex:
            answer = "ArcMap add-in not reachable on port %d: %s" % (PORT, ex)
        return {"content": [{"type": "text", "text": answer}], "isError": not succeeded(answer)}
    raise NotImplementedError("Method not found: %s" % method)


def main():
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            request = json.loads(line)
        except ValueError:
            reply = {"jsonrpc": "2.0", "id": None, "error": {"code": -32700, "message": "Parse error"}}
        else:
            if "id" not in request:
                continue  # a notification gets no answer
            reply = {"jsonrpc": "2.0", "id": request["id"]}
            try:
                reply["result"] = handle(request)
            except LookupError as ex:
                reply["error"] = {"code": -32602, "message": str(ex)}
            except NotImplementedError as ex:
                reply["error"] = {"code": -32601, "message": str(ex)}
        sys.stdout.write(json.dumps(reply) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
