#!/usr/bin/env python3
"""Stand-in for the internet update server, where the management server gets a newer signature database (appSettings
InternetUpdateServer) and a newer client package (InternetClientPackageServer, here the same server's /client).

    GET /version.check                            -> the signature version served, e.g. "2024.06.01.01"
    GET /data/rules.<version>.ref                 -> that version's rules file: blank, 512 KiB of zero bytes (the
                                                     product's data; the server takes no rules file of 256 KiB or less)
    GET /data/rules.<version>.ref.yaml            -> its meta file: the version and a date: line
    GET /client/meeclient.check.program           -> the client package version served, with a Last-Modified header
    GET /client/meeclient.zip                     -> the client package: the nine files it must hold, blank
    anything else (another version, a version given as "-") -> 404

Usage: update-server.py PORT SIGNATURE_VERSION [CLIENT_VERSION]  (listens on 127.0.0.1:PORT; "-" or no
CLIENT_VERSION serves none, so its check answers 404). Each request is printed as a line on stdout.
"""
import email.utils, http.server, io, sys, time, zipfile

PACKAGE_FILES = ["coreinst.exe", "Microsoft.Web.Services3.dll", "SC.Common.dll", "SC.WseBase.dll", "setup.exe",
                 "ClientSetup.msi", "SOLSALIXHelper.exe", "mbae-setup.exe", "melretro-setup.exe"]
PORT = int(sys.argv[1])
SIGNATURE = sys.argv[2] if len(sys.argv) > 2 and sys.argv[2] != "-" else None
CLIENT = sys.argv[3] if len(sys.argv) > 3 and sys.argv[3] != "-" else None
STARTED = time.time()


def package():
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w") as archive:
        for name in PACKAGE_FILES:
            archive.writestr(name, b"")
    return data.getvalue()


FILES = {}
if SIGNATURE:
    FILES["/version.check"] = (SIGNATURE + "\r\n").encode()
    FILES["/data/rules.%s.ref" % SIGNATURE] = bytes(512 * 1024)
    FILES["/data/rules.%s.ref.yaml" % SIGNATURE] = (
        "version: %s\ndate: %s\n" % (SIGNATURE, time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(STARTED)))).encode()
if CLIENT:
    FILES["/client/meeclient.check.program"] = (CLIENT + "\r\n").encode()
    FILES["/client/meeclient.zip"] = package()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = FILES.get(self.path)
        print("GET", self.path, 200 if body is not None else 404, flush=True)
        if body is None:
            self.send_response(404)
            body = b"Not found."
        else:
            self.send_response(200)
            self.send_header("Last-Modified", email.utils.formatdate(STARTED, usegmt=True))
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
