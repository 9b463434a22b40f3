"""Shared part of the stand-ins in this folder: JSON/HTML replies and a server on 127.0.0.1."""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else (json.dumps(body, ensure_ascii=False) if kind.startswith("application/json") else body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body_json(self):
        """The request's JSON object, or None."""
        try:
            value = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
        except ValueError:
            return None
        return value if isinstance(value, dict) else None


def serve(handler, port):
    """Binds 127.0.0.1:port (0 = any free port), prints the address and serves until stopped."""
    server = ThreadingHTTPServer(("127.0.0.1", port), handler)
    print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


def port_argument(usage):
    if len(sys.argv) < 2 or not sys.argv[1].isdigit():
        sys.exit(usage)
    return int(sys.argv[1])
