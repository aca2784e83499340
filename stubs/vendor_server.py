"""Stand-in for the vendor's licence and update server (vendor.example), which cannot be had here.

HTTPS on 127.0.0.1:443 with the certificate that stubs/setup.sh makes for vendor.example:
  /arcprotools/api.php?action=check|activate|deactivate&mid=..[&key=..]
      The licence API always refuses: check answers that the trial has expired, activate and
      deactivate answer a refusal with a message.
  /arcprotools/version.php?product=arcmap
      The version record kept in stubs/version.json, read at each request.
Usage: python3 vendor_server.py CERT_FILE KEY_FILE
"""
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VERSION_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "version.json")

REFUSALS = {
    "check": {"status": "expired", "days_left": 0, "message": "Trial expired."},
    "activate": {"status": "invalid", "message": "License key not accepted by the license server."},
    "deactivate": {"status": "error", "message": "No active license on this machine to deactivate."},
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/arcprotools/api.php" and query.get("action", [""])[0] in REFUSALS and query.get("mid"):
            self.answer(200, json.dumps(REFUSALS[query["action"][0]]))
        elif url.path == "/arcprotools/version.php" and query.get("product") == ["arcmap"]:
            with open(VERSION_FILE) as f:
                self.answer(200, f.read())
        else:
            self.answer(404, json.dumps({"status": "error", "message": "Not found."}))

    def answer(self, code, body):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
