# Stand-in for CyreTra's update server, not the real one: writes gw/manifest.json from the files
# in gw/files/ (version, exe, args and news from gw/game.json) and serves gw/ on 127.0.0.1.
import hashlib
import http.server
import json
import os
import sys

gw = os.path.join(os.path.dirname(os.path.abspath(__file__)), "gw")
port = int(sys.argv[1]) if len(sys.argv) > 1 else 8090

with open(os.path.join(gw, "game.json"), encoding="utf-8") as f:
    manifest = json.load(f)
manifest["files"] = []
root = os.path.join(gw, "files")
for folder, _, names in os.walk(root):
    for name in sorted(names):
        full = os.path.join(folder, name)
        with open(full, "rb") as f:
            data = f.read()
        manifest["files"].append({
            "path": os.path.relpath(full, root).replace(os.sep, "/"),
            "size": len(data),
            "sha256": hashlib.sha256(data).hexdigest(),
        })
with open(os.path.join(gw, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, indent=2)

# The handler drops the ?t= query itself when it maps a request to a file.
handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=gw)
print("Stand-in update server on http://127.0.0.1:%d/ (%d files)" % (port, len(manifest["files"])))
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
