#!/usr/bin/env python3
"""Stand-in for the game's servers (patch, news, launch token and launcher update).

A plain test double, not the real servers: it serves HTTPS for patch.ralnodor.example and
ralnodor.example alike from one folder ROOT, so the launcher's services can be run here.

  GET  /<path>                       ROOT/<path> when that file exists, else 404
  GET  /files.json                   built from ROOT/files/ when ROOT holds no files.json
  GET  /api/launcher/news.json?lang= ROOT/api/launcher/news.<lang>.json, else news.json
  POST /api/client/launch-token      401 unless X-Api-Key matches, else {"token": ...};
                                     each issued token is appended to ROOT/launch-tokens.log

usage: server.py ROOT --cert CERT --key KEY [--host 127.0.0.1] [--port 443]
"""
import argparse
import hashlib
import json
import os
import secrets
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

# The launcher's built-in key (AppConfig.PatcherApiKey); ROOT/patcher-api-key overrides it.
DEFAULT_API_KEY = "YOUR_PATCHER_API_KEY"
# PatchSyncService.ToRemoteUrl asks for these with .bin appended.
BIN_SUFFIXES = (".dll.bin", ".pdb.bin")


def build_file_list(root):
    """One entry per file under ROOT/files/, named as the launcher asks for it."""
    base = os.path.join(root, "files")
    entries = []
    for folder, _, names in os.walk(base):
        for name in sorted(names):
            path = os.path.join(folder, name)
            with open(path, "rb") as f:
                data = f.read()
            rel = os.path.relpath(path, base).replace(os.sep, "/")
            if rel.lower().endswith(BIN_SUFFIXES):
                rel = rel[:-len(".bin")]
            entries.append({"fileName": rel, "size": len(data),
                            "hash": hashlib.sha256(data).hexdigest()})
    return entries


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def local_path(self, rel):
        root = os.path.realpath(self.server.root)
        path = os.path.realpath(os.path.join(root, rel.lstrip("/")))
        return path if path.startswith(root + os.sep) and os.path.isfile(path) else None

    def do_GET(self):
        url = urlsplit(self.path)
        rel = unquote(url.path)
        if rel == "/api/launcher/news.json":
            lang = parse_qs(url.query).get("lang", [""])[0]
            if lang and self.local_path(f"api/launcher/news.{lang}.json"):
                rel = f"/api/launcher/news.{lang}.json"
        path = self.local_path(rel)
        if path:
            with open(path, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        if rel == "/files.json":
            return self.send(200, json.dumps(build_file_list(self.server.root)).encode())
        self.send(404, b'{"error": "not found"}')

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size + 2)  # the chunk and its CRLF
            if size == 0:
                return body
            body += chunk[:-2]

    def do_POST(self):
        body = self.read_body()
        if urlsplit(self.path).path != "/api/client/launch-token":
            return self.send(404, b'{"error": "not found"}')
        key_file = os.path.join(self.server.root, "patcher-api-key")
        key = DEFAULT_API_KEY
        if os.path.isfile(key_file):
            with open(key_file, encoding="utf-8") as f:
                key = f.read().strip()
        if self.headers.get("X-Api-Key") != key:
            return self.send(401, b'{"error": "unauthorized"}')
        token = secrets.token_hex(16)
        request = json.loads(body or b"{}")
        with open(os.path.join(self.server.root, "launch-tokens.log"), "a", encoding="utf-8") as f:
            f.write(json.dumps({"client_version": request.get("client_version"), "token": token}) + "\n")
        self.send(200, json.dumps({"token": token}).encode())


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the launcher's servers.")
    parser.add_argument("root")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()

    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.root = os.path.abspath(args.root)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
