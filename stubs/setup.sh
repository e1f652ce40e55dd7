#!/usr/bin/env bash
# Stand-in setup (not part of the launcher), run as root: points the host names the launcher
# fixes at 127.0.0.1 and makes this machine (and Mono) trust the stand-in servers' certificate.
# Usage: setup.sh ROOT   (the --root folder the stand-in servers use)
set -euo pipefail
root=${1:?usage: setup.sh ROOT}
here=$(cd "$(dirname "$0")" && pwd)
cert=$(python3 "$here/servers/servers.py" --root "$root" --cert-only)
for h in www.patch.galvivan.example launcher.example www.radiorecord.ru galvivan.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
cp "$cert" /usr/local/share/ca-certificates/mulauncher-stand-in.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
