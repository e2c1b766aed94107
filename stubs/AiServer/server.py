#!/usr/bin/env python3
"""Stand-in for the AI providers' chat services (a language model can't be had here).

Serves on 127.0.0.1 at the port given (default 8766); point the plug-in's agent at it with
TORRINOR_AI_SERVER=http://127.0.0.1:PORT. It answers every chat request by echoing the last user
message back, in the reply shapes of OpenAI-style chat completions (choices), Anthropic messages
(content) and Gemini generateContent (candidates), so a prompt holding [CW_ACCION] blocks comes
back as a reply holding them. A model list (GET) names one model, "gpt-eco". A request without a key
is refused with 401. Each request is logged on standard output.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def has_key(self):
        auth = self.headers.get("Authorization", "")
        return auth.startswith("Bearer ") and auth[7:].strip() or self.headers.get("x-api-key") or "key=" in self.path

    def send(self, status, reply):
        print(self.command, self.path.split("?")[0], "->", status, flush=True)
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.send(200, {"data": [{"id": "gpt-eco"}], "models": [{"name": "models/gemini-eco", "supportedGenerationMethods": ["generateContent"]}]})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if not self.has_key():
            return self.send(401, {"error": {"message": "API key missing"}})
        if "contents" in body:
            text = body["contents"][-1]["parts"][0]["text"]
        else:
            text = body.get("messages", [{}])[-1].get("content", "")
        self.send(200, {"choices": [{"message": {"role": "assistant", "content": text}}],
                        "content": [{"type": "text", "text": text}],
                        "candidates": [{"content": {"parts": [{"text": text}]}}]})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8766
    print("listening", port, flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
