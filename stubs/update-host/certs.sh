#!/bin/sh
# Part of the update host stand-in: makes a test CA and a certificate for pellatecstudio.com in
# the folder given, has Mono trust the CA (cert-sync --user), and writes a hosts file that maps
# pellatecstudio.com to 127.0.0.1 for a private mount namespace:
#   unshare -m sh -c 'mount --bind <folder>/hosts /etc/hosts; exec <program>'
set -e
out=$1
mkdir -p "$out"
cd "$out"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=List test CA $(date +%s%N)" -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=pellatecstudio.com" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:pellatecstudio.com\n' > san.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile san.ext -out server.crt 2>/dev/null
cert-sync --user ca.crt >/dev/null
{ cat /etc/hosts; echo "127.0.0.1 pellatecstudio.com"; } > hosts
