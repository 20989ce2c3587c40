#!/usr/bin/env python3
"""Stand-in for the licence server and the update server that TorraLix.Licensing (part 007) talks to.

It ALWAYS REFUSES: every activation, account activation, heartbeat and session hand-off gets the
error envelope {"error": ..., "message": ...} with a status the client maps to a refusal. It holds
no key material and answers no licence call with 2xx, so no token, key or signature comes from it.
As the update server it serves GET /app/desktop/updates/manifest.json from the folder it is given
(the file as it is there), or 404 when the folder has no manifest.json.

Usage: python3 server.py PORT [UPDATES_DIR]
  Binds 127.0.0.1:PORT (0 picks a free port) and prints one ready line with its base URL.
  UPDATES_DIR defaults to the updates/ folder beside this file.

The refusal follows the path (the client's BuildConstants paths under the base URL):
  .../v1/activate          401 invalid_key          (body needs licenseKey, hwid, ephPublicKey)
  .../v1/activate/account  401 invalid_credentials  (body needs email, password, hwid, ephPublicKey)
  any other POST           401 session_invalid      (heartbeat; the session hand-off is a heartbeat)
  a body without the client's fields gets 400 bad_request.
A base URL whose first path segment names a variant (http://127.0.0.1:PORT/revoked/) refuses
every well-formed POST under it with that variant instead: revoked 403 license_revoked,
hwid-mismatch 403 hwid_mismatch, expired 410 license_expired.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CALLS = {  # path ending: (fields the body must carry, status, error, message)
    "v1/activate/account": (("email", "password", "hwid", "ephPublicKey"),
                            401, "invalid_credentials", "E-mail or password not recognised."),
    "v1/activate": (("licenseKey", "hwid", "ephPublicKey"), 401, "invalid_key", "Licence key not recognised."),
}
HEARTBEAT = ((), 401, "session_invalid", "Session not recognised.")
VARIANTS = {
    "revoked": (403, "license_revoked", "This licence has been revoked."),
    "hwid-mismatch": (403, "hwid_mismatch", "This licence is bound to another device."),
    "expired": (410, "license_expired", "This licence has expired."),
}
MANIFEST_PATH = "/app/desktop/updates/manifest.json"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def read_body(self):
        # The client posts JSON with Transfer-Encoding: chunked; the whole body is read before answering.
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            if size == 0:
                while self.rfile.readline().strip():
                    pass  # trailers, up to the blank line
                return body
            body += self.rfile.read(size)
            self.rfile.readline()

    def answer(self, status, data, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, status, error, message):
        self.answer(status, json.dumps({"error": error, "message": message}).encode())

    def do_POST(self):
        body = self.read_body()
        path = "/" + self.path.split("?")[0].strip("/")
        fields, status, error, message = next(
            (call for end, call in CALLS.items() if path.endswith("/" + end)), HEARTBEAT)
        try:
            sent = json.loads(body) if body else {}
        except ValueError:
            sent = None
        missing = [f for f in fields if not (isinstance(sent, dict) and sent.get(f))]
        if missing:
            return self.refuse(400, "bad_request", "Missing " + ", ".join(missing) + ".")
        variant = VARIANTS.get(path.split("/")[1])
        self.refuse(*(variant or (status, error, message)))

    def do_GET(self):
        manifest = os.path.join(self.server.updates_dir, "manifest.json")
        if self.path.split("?")[0] == MANIFEST_PATH and os.path.isfile(manifest):
            with open(manifest, "rb") as f:
                return self.answer(200, f.read())
        self.refuse(404, "not_found", "No update manifest here.")


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("usage: python3 server.py PORT [UPDATES_DIR]")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.updates_dir = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "updates")
    print(f"licence stand-in (always refuses) listening on http://127.0.0.1:{server.server_port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
