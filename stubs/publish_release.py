#!/usr/bin/env python3
"""Stand-in for the release publisher, which is not part of this repo.

It makes an Ed25519 key pair and writes the signed envelope (release.signed.json) for a folder of
files, with download URLs under a base URL such as http://127.0.0.1:8000/<folder>; serve the files
with `python3 -m http.server --bind 127.0.0.1 8000`.

  publish_release.py keygen <key dir>
  publish_release.py sign <key dir> <folder> <base url> -o <envelope> --build B --executable E [options]
"""
import argparse
import base64
import datetime
import hashlib
import json
import os
import urllib.parse

from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

RAW = serialization.Encoding.Raw


def keygen(args):
    key = Ed25519PrivateKey.generate()
    os.makedirs(args.keys, exist_ok=True)
    with open(os.path.join(args.keys, "private.key"), "w") as out:
        out.write(base64.b64encode(key.private_bytes(RAW, serialization.PrivateFormat.Raw, serialization.NoEncryption())).decode())
    trust = {args.key_id: base64.b64encode(key.public_key().public_bytes(RAW, serialization.PublicFormat.Raw)).decode()}
    with open(os.path.join(args.keys, "trust.json"), "w") as out:
        json.dump(trust, out)
    print(json.dumps(trust))


def sign(args):
    with open(os.path.join(args.keys, "private.key")) as key_file:
        key = Ed25519PrivateKey.from_private_bytes(base64.b64decode(key_file.read()))
    with open(os.path.join(args.keys, "trust.json")) as trust_file:
        key_id = next(iter(json.load(trust_file)))
    files = []
    for directory, _, names in sorted(os.walk(args.folder)):
        for name in sorted(names):
            full = os.path.join(directory, name)
            if os.path.abspath(full) == os.path.abspath(args.output):
                continue
            relative = os.path.relpath(full, args.folder).replace(os.sep, "/")
            with open(full, "rb") as handle:
                data = handle.read()
            files.append({"Path": relative, "Size": len(data), "Sha256": hashlib.sha256(data).hexdigest(),
                          "Url": args.base_url.rstrip("/") + "/" + urllib.parse.quote(relative)})
    expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(days=args.expires_days)
    manifest = {
        "Channel": args.channel, "BuildId": args.build, "ArtifactId": args.artifact_id or "ftw-" + args.role,
        "ProductVersion": args.product_version or args.build, "SourceRevision": args.source_revision,
        "UnityVersion": args.unity_version, "Platform": args.platform, "Architecture": args.arch,
        "Protocol": args.protocol, "Content": args.content, "SaveSchema": args.save_schema,
        "MinimumLauncher": args.minimum_launcher, "Executable": args.executable,
        "ExpiresAt": expires.isoformat(timespec="seconds"), "Files": files,
        "ReleaseSequence": args.sequence, "History": [],
    }
    payload = json.dumps({"Role": args.role, "Manifest": manifest})
    signature = base64.b64encode(key.sign(payload.encode("utf-8"))).decode()
    with open(args.output, "w") as out:
        json.dump({"KeyId": key_id, "Payload": payload, "Signature": signature}, out)
    print(f"{args.output}: {args.role} {args.build}, {len(files)} files")


parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
verbs = parser.add_subparsers(dest="verb", required=True)
make = verbs.add_parser("keygen")
make.add_argument("keys")
make.add_argument("--key-id", default="publisher-1")
make.set_defaults(run=keygen)
release = verbs.add_parser("sign")
release.add_argument("keys")
release.add_argument("folder")
release.add_argument("base_url")
release.add_argument("-o", "--output", required=True)
release.add_argument("--build", required=True)
release.add_argument("--executable", required=True)
release.add_argument("--role", default="launcher", choices=["launcher", "client", "server"])
release.add_argument("--channel", default="dev")
release.add_argument("--platform", default="win")
release.add_argument("--arch", default="x64")
release.add_argument("--sequence", type=int, default=1)
release.add_argument("--protocol", type=int, default=1)
release.add_argument("--content", type=int, default=1)
release.add_argument("--save-schema", type=int, default=1)
release.add_argument("--minimum-launcher", type=int, default=1)
release.add_argument("--artifact-id")
release.add_argument("--product-version")
release.add_argument("--source-revision", default="0000000")
release.add_argument("--unity-version", default="6000.0.0f1")
release.add_argument("--expires-days", type=float, default=30)
release.set_defaults(run=sign)
arguments = parser.parse_args()
arguments.run(arguments)
