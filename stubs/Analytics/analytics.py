#!/usr/bin/env python3
"""Stand-in for the analytics endpoint (the server's appSettings ClientRequestUrl and LicenseRequestUrl), where the
management server registers its installation (AnalyticsAPI.PostToClientURL).

    POST <any path>  form fields uuid, osversion, arch, language, filesys
        -> 200 {"id": "<uuid>"}: the id the installation is registered under (the uuid posted)
    any other request -> 404

Usage: analytics.py PORT  (listens on 127.0.0.1:PORT). Each post is printed as a line on stdout (path, User-Agent,
fields).
"""
import http.server, json, sys, urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, text, content_type):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        fields = {k: v[0] for k, v in urllib.parse.parse_qs(self.rfile.read(length).decode()).items()}
        print("POST", self.path, repr(self.headers.get("User-Agent")), fields, flush=True)
        self.answer(200, json.dumps({"id": fields.get("uuid", "")}), "application/json")

    def do_GET(self):
        self.answer(404, "Not found.", "text/plain")

    def log_message(self, format, *args):
        pass


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
