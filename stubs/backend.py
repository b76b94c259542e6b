#!/usr/bin/env python3
"""Stand-in for the program's backend (standard library only), on 127.0.0.1.

Serves what the program asks of its backend, computed from files beside this script:
  catalog.py  - the map catalog, the app packages per watch model, file downloads, activation
  mapdata.py  - ways by bounding box, vector and terrain tiles
  beacon.py   - beacon reports: posted fixes and the aggregate per beacon id

Run: python3 stubs/backend.py [--port 8765] [--data stubs/backend-data]
The program's address for it is the setting named in the README.
"""
import argparse
import json
import os
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from socketserver import ThreadingMixIn
from urllib.parse import urlsplit, parse_qs

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import catalog  # noqa: E402
import mapdata  # noqa: E402
import beacon  # noqa: E402

MODULES = [catalog, mapdata, beacon]


class Handler(BaseHTTPRequestHandler):
    data_dir = None

    def _serve(self, method):
        parts = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(parts.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        for module in MODULES:
            answer = module.handle(self.data_dir, method, parts.path, query, body)
            if answer is not None:
                status, content_type, payload = answer
                break
        else:
            status, content_type, payload = 404, "application/json", json.dumps({"error": "not found"}).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(payload)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        self._serve("GET")

    def do_POST(self):
        self._serve("POST")

    def log_message(self, format, *args):
        pass


class Server(ThreadingMixIn, HTTPServer):
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "backend-data"))
    args = parser.parse_args()
    Handler.data_dir = args.data
    server = Server(("127.0.0.1", args.port), Handler)
    print("listening on %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
