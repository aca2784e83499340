"""The MCP bridge src/mcp_server/arcgis_mcp_server.py over stdio, against a TCP listener of the
test's own that plays the add-in's MCP server."""
import json
import os
import re
import socket
import subprocess
import sys
import tempfile
import threading
import unittest

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..")
BRIDGE = os.path.join(ROOT, "src", "mcp_server", "arcgis_mcp_server.py")
with open(os.path.join(ROOT, "src", "Core", "McpServer.cs")) as source:
    COMMANDS = set(re.findall(r'case "(\w+)":', source.read())) | {"execute_code"}


def converse(port, *requests, token=None):
    """Runs the bridge with this user's local application data in a folder of its own, holding the
    add-in's token for the port when one is given."""
    lines = "".join(json.dumps(dict(r, jsonrpc="2.0")) + "\n" for r in requests)
    with tempfile.TemporaryDirectory() as appdata:
        if token:
            os.makedirs(os.path.join(appdata, "WeldeLixMTools"))
            with open(os.path.join(appdata, "WeldeLixMTools", "mcp_token_%d" % port), "w") as f:
                f.write(token)
        done = subprocess.run([sys.executable, BRIDGE, "--port", str(port)], input=lines, capture_output=True,
                              text=True, timeout=30, env=dict(os.environ, LOCALAPPDATA=appdata))
    return [json.loads(line) for line in done.stdout.splitlines()]


class BridgeTests(unittest.TestCase):
    def test_lists_every_command_and_forwards_a_call_as_one_line(self):
        listener = socket.create_server(("127.0.0.1", 0))
        received = []

        def addin():
            conn, _ = listener.accept()
            with conn:
                received.append(conn.makefile("r", encoding="utf-8").readline())
                conn.sendall(b'{"status":"success","message":"Layer \'roads\' removed."}\n')

        threading.Thread(target=addin, daemon=True).start()
        replies = converse(listener.getsockname()[1],
                           {"id": 1, "method": "initialize", "params": {"protocolVersion": "2025-03-26"}},
                           {"method": "notifications/initialized"},
                           {"id": 2, "method": "tools/list"},
                           {"id": 3, "method": "tools/call", "params": {"name": "remove_layer", "arguments": {"name": "roads"}}},
                           token="s3cret")
        listener.close()

        self.assertEqual([1, 2, 3], [r["id"] for r in replies])
        self.assertEqual("2025-03-26", replies[0]["result"]["protocolVersion"])
        tools = {t["name"]: t["inputSchema"] for t in replies[1]["result"]["tools"]}
        self.assertEqual(COMMANDS, set(tools))
        self.assertEqual(["name", "visible"], tools["set_layer_visibility"]["required"])
        self.assertEqual("boolean", tools["set_layer_visibility"]["properties"]["visible"]["type"])
        self.assertEqual(1, len(received))
        self.assertTrue(received[0].endswith("\n"))
        self.assertEqual({"command": "remove_layer", "params": {"name": "roads"}, "token": "s3cret"}, json.loads(received[0]))
        self.assertEqual({"content": [{"type": "text", "text": '{"status":"success","message":"Layer \'roads\' removed."}'}],
                          "isError": False}, replies[2]["result"])

    def test_reports_an_unreachable_add_in_and_unknown_tools_and_methods(self):
        with socket.create_server(("127.0.0.1", 0)) as closed:
            port = closed.getsockname()[1]
        replies = converse(port,
                           {"id": 1, "method": "tools/call", "params": {"name": "ping"}},
                           {"id": 2, "method": "tools/call", "params": {"name": "fly_to_moon"}},
                           {"id": 3, "method": "resources/list"}, token="s3cret")
        self.assertTrue(replies[0]["result"]["isError"])
        self.assertIn("not reachable on port %d" % port, replies[0]["result"]["content"][0]["text"])
        self.assertEqual((-32602, -32601), (replies[1]["error"]["code"], replies[2]["error"]["code"]))


if __name__ == "__main__":
    unittest.main()
