#!/usr/bin/env python3
"""Stand-in for WatermarkDesktop's licensing and update server (WatermarkWorker's api/ routes).

It never grants a licence: check answers 404 and activate 400, payment stays unpaid and no
purchases exist to restore. E-mail codes are generated and printed here instead of being sent,
and verify checks them. version/latest and the update file come from the update/ folder beside
this file; the sha256 and size of the file are computed at start.

Usage: python3 stubs/licensing_server.py [PORT]   (or env WATERMARKDESKTOP_STUB_PORT; default 8765, 0 = any free port)
Then start the program with WATERMARKDESKTOP_API=http://127.0.0.1:PORT/api/
Python 3 standard library only; listens on 127.0.0.1.
"""
import hashlib
import json
import os
import random
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
UPDATE_DIR = os.path.join(HERE, "update")

# Longer than 80 characters, so the program shows "Activation key is invalid" rather than a date.
REFUSAL = "The activation key is invalid: this stand-in licensing server does not activate any key."

codes = {}


def load_latest(base):
    with open(os.path.join(UPDATE_DIR, "latest.json"), encoding="utf-8") as f:
        info = json.load(f)
    path = os.path.join(UPDATE_DIR, info.pop("file"))
    with open(path, "rb") as f:
        data = f.read()
    info["url"] = base + "update/" + os.path.basename(path)
    info["sha256"] = hashlib.sha256(data).hexdigest()
    info["size"] = len(data)
    return info, path


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=b"", content_type="application/json"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        elif not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        path = urlsplit(self.path).path
        if path.startswith("/update/"):
            return ("update", [unquote(path[len("/update/"):])])
        if not path.startswith("/api/"):
            return (None, [])
        parts = [unquote(p) for p in path[len("/api/"):].split("/")]
        return ("/".join(parts[:2]), parts[2:])

    def do_GET(self):
        name, args = self.route()
        if name == "activation/check":
            self.reply(404, {"message": "No activation for this device"})
        elif name == "activation/activate":
            self.reply(400, REFUSAL, "text/plain; charset=utf-8")
        elif name == "activation/pay":
            self.reply(402, {"status": "unpaid"})
        elif name == "activation/get-activations":
            self.reply(404, {"message": "No purchases for this email"})
        elif name == "version/latest":
            self.reply(200, self.server.latest)
        elif name == "update" and args[0] == os.path.basename(self.server.update_file):
            with open(self.server.update_file, "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        else:
            self.reply(404, {"message": "Not found"})

    def do_POST(self):
        name, args = self.route()
        if name == "activation/send-code" and len(args) == 1:
            code = "%06d" % random.randrange(1000000)
            codes[args[0]] = code
            print("code for %s: %s" % (args[0], code), flush=True)
            self.reply(200, {"sent": True})
        elif name == "activation/verify" and len(args) == 2:
            self.reply(200, codes.get(args[0]) is not None and codes.get(args[0]) == args[1])
        else:
            self.reply(404, {"message": "Not found"})

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), format % args))


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("WATERMARKDESKTOP_STUB_PORT", "8765"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    base = "http://127.0.0.1:%d/" % server.server_address[1]
    server.latest, server.update_file = load_latest(base)
    print("listening on %sapi/" % base, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
