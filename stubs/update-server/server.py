#!/usr/bin/env python3
"""Stand-in for the update server: serves one version manifest JSON file on 127.0.0.1.

Usage: server.py PORT MANIFEST.json   (every GET path returns the file, read anew each time)
Manifest: {"version": "1.2.0", "notes": "...", "notesUrl": "...", "downloadUrl": "..."}
Point AppSettings.UpdateManifestUrl at http://127.0.0.1:PORT/update.json.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(sys.argv[2], "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
