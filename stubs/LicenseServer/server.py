#!/usr/bin/env python3
"""Stand-in for the licence and account server (the real one can't be had).

Serves on 127.0.0.1 at the port given (default 8765); point the plug-in at it with
TORRINOR_LICENSE_SERVER=http://127.0.0.1:PORT. Every licence request (validar, activar) is
refused; an account registration (registrar) is accepted without a licence token. It also serves
the update feed (any GET; point the plug-in at it with TORRINOR_UPDATE_URL=http://127.0.0.1:PORT/
actualizacion): the file update.json beside this script, whose property names are the plug-in's
resource keys for them, as the resource stand-in gives them. Each request is logged on standard
output.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "update.json"), "rb") as feed:
            data = feed.read()
        print("GET", self.path, flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        action = self.path.rstrip("/").split("/")[-1]
        if action == "registrar" and body.get("usuario"):
            reply = {"ok": True, "codigo": "registrado", "mensaje": "Cuenta registrada: " + body["usuario"]}
        else:
            reply = {"ok": False, "codigo": "rechazada", "mensaje": "Licencia rechazada por el servidor."}
        print(action, json.dumps(body, sort_keys=True), "->", reply["codigo"], flush=True)
        data = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print("listening", port, flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
