#!/usr/bin/env python3
"""Stand-in for the licence server (the "Keystone" of ResponseCodeEnum.KeystoneIsUnreachable), with which the
management server redeems the products' licence keys. It knows no key and refuses every one:

    POST <any path>/redeem  form fields product, key, machine, seats
        -> 404 "The licence key is not known." (a key given), 403 "The licence key is not valid." (no key)
    any other request -> 404

Usage: license-server.py PORT  (listens on 127.0.0.1:PORT; the server's appSettings LicenseServerUrl points at it).
Each request is printed as a line on stdout.
"""
import http.server, sys, urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        fields = urllib.parse.parse_qs(self.rfile.read(length).decode(), keep_blank_values=True)
        print("POST", self.path, {k: v[0] for k, v in fields.items()}, flush=True)
        if not self.path.rstrip("/").endswith("/redeem"):
            self.answer(404, "Not found.")
        elif fields.get("key", [""])[0].strip():
            self.answer(404, "The licence key is not known.")
        else:
            self.answer(403, "The licence key is not valid.")

    def do_GET(self):
        print("GET", self.path, flush=True)
        self.answer(404, "Not found.")

    def log_message(self, format, *args):
        pass


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
