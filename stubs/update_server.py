#!/usr/bin/env python3
"""Stand-in for the launcher's update server (UpdateEngine.DefaultManifestUrl), which these
machines lack. It is not the real server: it zips FOLDER (as the zip's single top folder, as real
packages ship), writes manifest.json for VERSION from that zip, and serves both on 127.0.0.1.

    python3 stubs/update_server.py VERSION FOLDER [--port 8765] [--notes TEXT]

The launcher then takes -manifest http://127.0.0.1:PORT/manifest.json
"""
import argparse, functools, hashlib, http.server, json, os, tempfile, zipfile

parser = argparse.ArgumentParser()
parser.add_argument("version")
parser.add_argument("folder")
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--notes", default="Stand-in package.")
args = parser.parse_args()

serve_dir = tempfile.mkdtemp(prefix="update-server-")
zip_name = "package-%s.zip" % args.version
zip_path = os.path.join(serve_dir, zip_name)
folder = os.path.abspath(args.folder)
top = os.path.basename(folder)
with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
    for root, _, files in os.walk(folder):
        for name in files:
            path = os.path.join(root, name)
            z.write(path, os.path.join(top, os.path.relpath(path, folder)))

with open(zip_path, "rb") as f:
    data = f.read()
manifest = {
    "schemaVersion": 1,
    "version": args.version,
    "zipUrl": "http://127.0.0.1:%d/%s" % (args.port, zip_name),
    "sha256": hashlib.sha256(data).hexdigest(),
    "sizeBytes": len(data),
    "notes": args.notes,
}
with open(os.path.join(serve_dir, "manifest.json"), "w") as f:
    json.dump(manifest, f, indent=2)

print("serving %s on http://127.0.0.1:%d/manifest.json" % (zip_name, args.port), flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=serve_dir)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
