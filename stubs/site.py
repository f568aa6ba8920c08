#!/usr/bin/env python3
"""Local stand-in for the NetBench web site and licence server (standard library only).

Usage: python3 stubs/site.py --port 3000 --version-file PATH [--host 127.0.0.1]

Without --host it listens on 127.0.0.1 and, when IPv6 loopback exists, on ::1 too,
so both http://127.0.0.1:PORT and http://localhost:PORT work.

  GET /api/ip          -> {"ip": "<caller address>"}
  GET /api/version     -> the version file's content, or 404 when the file is absent
  any /api/license/... -> always 403 {"error": "This key is not valid."}
  GET / /buy /download -> a one-line HTML page
  anything else        -> 404 JSON error
"""
import argparse
import json
import socket
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE = "<!doctype html><title>NetBench</title><p>Local stand-in for the NetBench web site.</p>\n"


class Handler(BaseHTTPRequestHandler):
    version_file = None

    def send(self, status, body, content_type="application/json"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def send_json(self, status, obj):
        self.send(status, json.dumps(obj))

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length > 0:
            self.rfile.read(length)

    def handle_any(self):
        self.read_body()
        path = self.path.split("?", 1)[0]
        if path.startswith("/api/license/"):
            self.send_json(403, {"error": "This key is not valid."})
        elif self.command not in ("GET", "HEAD"):
            self.send_json(404, {"error": "Not found."})
        elif path == "/api/ip":
            ip = self.client_address[0]
            if ip.startswith("::ffff:"):
                ip = ip[len("::ffff:"):]
            self.send_json(200, {"ip": ip})
        elif path == "/api/version":
            try:
                with open(self.version_file, encoding="utf-8") as f:
                    self.send(200, f.read())
            except FileNotFoundError:
                self.send_json(404, {"error": "No version is published."})
        elif path in ("/", "/buy", "/download"):
            self.send(200, PAGE, "text/html; charset=utf-8")
        else:
            self.send_json(404, {"error": "Not found."})

    do_GET = do_HEAD = do_POST = do_PUT = do_DELETE = handle_any

    def log_message(self, fmt, *args):
        sys.stderr.write("site: %s %s\n" % (self.address_string(), fmt % args))


class Server6(ThreadingHTTPServer):
    address_family = socket.AF_INET6


def main():
    p = argparse.ArgumentParser(description="Local stand-in for the NetBench web site.")
    p.add_argument("--port", type=int, default=3000)
    p.add_argument("--version-file", required=True)
    p.add_argument("--host", help="listen only on this address (default: 127.0.0.1 and ::1)")
    args = p.parse_args()
    Handler.version_file = args.version_file

    servers = []
    if args.host:
        cls = Server6 if ":" in args.host else ThreadingHTTPServer
        servers.append(cls((args.host, args.port), Handler))
    else:
        servers.append(ThreadingHTTPServer(("127.0.0.1", args.port), Handler))
        try:
            servers.append(Server6(("::1", args.port), Handler))
        except OSError:
            pass  # no IPv6 loopback here

    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    try:
        servers[0].serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
