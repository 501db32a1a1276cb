#!/usr/bin/env python3
"""Stand-in for the update server that 检查更新 asks, reached through http_proxy on 127.0.0.1.
  update_server.py PORT FILE VERSION_CODE VERSION [UPDATE_LOG_LINE...]
serves version.json at http://update.example/down/xiazai/1jian/update/version.json, built when it starts:
FileSize and FileMD5 of FILE, the version and log lines given, and a DownloadUrl beside it, where FILE is served."""
import hashlib, http.server, json, os, sys, urllib.parse

BASE = "http://update.example/down/xiazai/1jian/update/"
port, file, code, version, log = int(sys.argv[1]), sys.argv[2], int(sys.argv[3]), sys.argv[4], sys.argv[5:]
name = os.path.basename(file)
with open(file, "rb") as f:
    data = f.read()
info = json.dumps({
    "VersionCode": code, "Version": version, "FileName": name, "DownloadUrl": BASE + name,
    "FileSize": len(data), "FileMD5": hashlib.md5(data).hexdigest(), "UpdateLog": log,
}, ensure_ascii=False, indent=2).encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.unquote(self.path)
        if url == BASE + "version.json":
            self.send(info, "application/json; charset=utf-8")
        elif url == BASE + name:
            with open(file, "rb") as f:
                self.send(f.read(), "application/octet-stream")
        else:
            self.send_error(404)

    def send(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", port), Handler)
print("serving version %s (code %d) of %s on 127.0.0.1:%d" % (version, code, file, port), flush=True)
server.serve_forever()
