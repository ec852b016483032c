#!/usr/bin/env python3
"""Stand-in for the disk service's public folder of updates that Updater (src/Core/UpdateChecker.cs) reads.

    python3 stubs/updates/server.py FOLDER PORT

serves on 127.0.0.1:PORT what the program calls, built from the files FOLDER holds at each request:
  /v1/disk/public/resources  the folder's listing: _embedded.items[] with type "file", name and file,
                             a direct link to the file on this server (query arguments are not read);
  /files/NAME                the file itself, 404 when FOLDER has no such file.
Start the program against it with SYTAREN_UPDATE_API=http://127.0.0.1:PORT/v1/disk/public/resources.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

FOLDER, PORT = sys.argv[1], int(sys.argv[2])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/v1/disk/public/resources":
            items = [{"type": "file", "name": name, "file": f"http://127.0.0.1:{PORT}/files/{quote(name)}"}
                     for name in sorted(os.listdir(FOLDER)) if os.path.isfile(os.path.join(FOLDER, name))]
            self.answer(200, json.dumps({"_embedded": {"items": items}}).encode(), "application/json")
            return
        name = unquote(path[len("/files/"):]) if path.startswith("/files/") else ""
        file = os.path.join(FOLDER, name)
        if name and "/" not in name and os.path.isfile(file):
            with open(file, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, b"not found", "text/plain")

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
