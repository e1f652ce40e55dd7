#!/usr/bin/env bash
# Stand-in setup (not part of the launcher), run as root: points the host names the launcher
# fixes at 127.0.0.1 and makes this machine (and Mono) trust the stand-in servers' certificate.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cert=$(python3 "$here/servers/servers.py" --root "${TMPDIR:-/tmp}" --cert-only)
for h in www.patch.galvivan.example launcher.example www.radiorecord.ru galvivan.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
cp "$cert" /usr/local/share/ca-certificates/mulauncher-stand-in.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
