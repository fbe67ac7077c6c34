#!/usr/bin/env python3
"""Stand-in for the update host pellatecstudio.com, which can't be reached from here.

Packs a given newer build of ListEditor.exe into list-<version>.zip, writes list-update.json
from that zip (its real byte count and SHA-256) and serves both over https on 127.0.0.1:443.
The files are written once into --root; edit list-update.json there while the server runs to
serve another manifest (for example a wrong sha256).
"""
import argparse, functools, hashlib, http.server, json, os, ssl, zipfile

parser = argparse.ArgumentParser()
parser.add_argument("exe", help="the newer ListEditor.exe")
parser.add_argument("version", help="its version, e.g. 1.0.1")
parser.add_argument("--cert", required=True, help="certificate for pellatecstudio.com (certs.sh)")
parser.add_argument("--key", required=True)
parser.add_argument("--root", required=True, help="folder the files are written to and served from")
parser.add_argument("--port", type=int, default=443)
args = parser.parse_args()

os.makedirs(args.root, exist_ok=True)
name = "list-%s.zip" % args.version
archive = os.path.join(args.root, name)
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as packed:
    packed.write(args.exe, "ListEditor.exe")
data = open(archive, "rb").read()
manifest = {"schemaVersion": 1, "version": args.version,
            "downloadUrl": "https://pellatecstudio.com/" + name,
            "bytes": len(data), "sha256": hashlib.sha256(data).hexdigest(),
            "notes": {"ru": ["Версия %s." % args.version, "Исправления и улучшения."]}}
with open(os.path.join(args.root, "list-update.json"), "w", encoding="utf-8") as out:
    json.dump(manifest, out, ensure_ascii=False, indent=1)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.root))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving %s and list-update.json on https://127.0.0.1:%d" % (name, args.port), flush=True)
server.serve_forever()
