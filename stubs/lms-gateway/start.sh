#!/usr/bin/env bash
# Stand-in for the LMS gateway's place on the network: runs a command with gateway.py, started with a catalog,
# as the proxy that http_proxy names, its self-signed certificate trusted for Mono; then stops the gateway.
# Usage: start.sh CATALOG COMMAND [ARG...]; returns the command's exit status.
set -u
here=$(cd "$(dirname "$0")" && pwd)
catalog=$1
shift
tmp=$(mktemp -d)
trap 'kill $gateway 2>/dev/null; wait $gateway 2>/dev/null; rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=lms-gateway.example -keyout "$tmp/key.pem" -out "$tmp/cert.pem" \
    -addext "subjectAltName=DNS:v3.lms-gateway.example,DNS:test.lms-gateway.example" 2>/dev/null
export XDG_CONFIG_HOME=$tmp
cert-sync --quiet --user "$tmp/cert.pem" >/dev/null
python3 "$here/gateway.py" "$catalog" "$tmp/cert.pem" "$tmp/key.pem" > "$tmp/port" &
gateway=$!
until [ -s "$tmp/port" ]; do
    kill -0 $gateway || exit 1
    sleep 0.1
done
export http_proxy=http://127.0.0.1:$(cat "$tmp/port")
# Under Mono the updater downloads to a file of this literal name in the working directory, while Process.Start
# looks for it under /NetPrinting/Update/: the link joins the two.
mkdir -p /NetPrinting/Update
ln -sf "$PWD"/'C:\NetPrinting\Update\Flip Printing Software AutoUpdater.exe' '/NetPrinting/Update/Flip Printing Software AutoUpdater.exe'
"$@"
