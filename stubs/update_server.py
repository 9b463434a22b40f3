#!/usr/bin/env python3
"""Stand-in for the update announcement host (Stok Depo reads a JSON manifest with GET).

Serves manifest.json, or the file named in the path, from FOLDER; a missing file is 404 and a
file that is not a JSON object is 500, so the program reports "not checked".
Usage: python3 stubs/update_server.py PORT FOLDER
Program: STOKDEPO_UPDATE_URL=http://127.0.0.1:PORT/manifest.json
"""
import json, os, sys
from serve import Handler, serve, port_argument


class Update(Handler):
    folder = "."

    def do_GET(self):
        name = self.path.split("?")[0].strip("/") or "manifest.json"
        path = os.path.join(self.folder, name)
        if "/" in name or name.startswith(".") or not os.path.isfile(path):
            return self.send(404, {"error": "Bulunamadı."})
        with open(path, "rb") as f:
            data = f.read()
        try:
            valid = isinstance(json.loads(data), dict)
        except ValueError:
            valid = False
        self.send(200, data) if valid else self.send(500, {"error": "Sürüm bildirimi JSON nesnesi değil."})


if __name__ == "__main__":
    port = port_argument(__doc__)
    if len(sys.argv) < 3 or not os.path.isdir(sys.argv[2]):
        sys.exit(__doc__)
    Update.folder = sys.argv[2]
    serve(Update, port)
