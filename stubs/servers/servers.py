#!/usr/bin/env python3
"""Stand-in for the launcher's outside servers (not part of the launcher; they can't be had here).

Everything served is computed from the folders and files it is given, never canned:
  * patch server: manifest.win64.json (+ .gz, .sig signed with a key it makes with openssl),
    files/... (plain and .gz), the reference-client snapshot (verify.json) and, with --launcher,
    the launcher build for self-update;
  * skin list: /launcher/skin.json and /launcher/skin/<file> from --skin;
  * the Radio Record API: /api/stations/ and /api/stations/now/ from --stations, and a stream
    address per station;
  * the site: /discord/widget.json (--discord-count), POST /api/report and /api/alive, whose
    X-Signature is checked under --key; received bodies go to <root>/site.jsonl;
  * the ConnectServer: the F4 0A / F4 0B alive exchange over TCP, HMAC-checked under --key,
    logged to <root>/connectserver.log;
  * the Discord client's IPC socket: handshake -> READY, SET_ACTIVITY frames logged to
    <root>/discord.jsonl.
HTTPS (for the fixed host names, pointed at 127.0.0.1 by setup.sh) uses <cert-dir>/cert.pem.
"""
import argparse, base64, gzip, hashlib, hmac, http.server, json, os, secrets, socket, socketserver
import ssl, struct, subprocess, sys, threading, time

A = None
LOCK = threading.Lock()


def log(name, line):
    with LOCK, open(os.path.join(A.root, name), "a", encoding="utf-8") as f:
        f.write(line + "\n")


def openssl(*args, data=None):
    return subprocess.run(("openssl",) + args, input=data, capture_output=True, check=True).stdout


def ensure_key():
    key = os.path.join(A.root, "manifest-key.pem")
    if not os.path.exists(key):
        openssl("genrsa", "-out", key, "2048")
    mod = openssl("rsa", "-in", key, "-noout", "-modulus").decode().strip().split("=", 1)[1]
    xml = ("<RSAKeyValue><Modulus>%s</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
           % base64.b64encode(bytes.fromhex(mod)).decode())
    with open(os.path.join(A.root, "public-key.xml"), "w") as f:
        f.write(xml)
    return key, xml


def ensure_cert():
    os.makedirs(A.cert_dir, exist_ok=True)
    cert, key = os.path.join(A.cert_dir, "cert.pem"), os.path.join(A.cert_dir, "cert-key.pem")
    if not os.path.exists(cert):
        san = ",".join("DNS:" + h for h in A.hosts) + ",IP:127.0.0.1"
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "825",
                "-subj", "/CN=launcher stand-in", "-addext", "subjectAltName=" + san,
                "-addext", "basicConstraints=critical,CA:TRUE")
    return cert, key


def sha(b):
    return hashlib.sha256(b).hexdigest()


def client_files():
    out = []
    for d, _, names in os.walk(A.client):
        for n in sorted(names):
            full = os.path.join(d, n)
            out.append((os.path.relpath(full, A.client).replace(os.sep, "/"), full))
    return sorted(out)


def manifest():
    """The manifest, computed from the client folder as it is now."""
    files, check = [], []
    for rel, full in client_files():
        data = open(full, "rb").read()
        e = {"path": rel, "size": len(data), "sha256": sha(data)}
        check.append(dict(e))
        if len(data) >= A.pack_from:
            gz = gzip.compress(data, mtime=0)
            e.update(packed="gz", packedSize=len(gz), packedSha256=sha(gz))
        files.append(e)
    m = {"version": A.version, "files": files, "delete": [p for p in A.delete.split(",") if p],
         "mirrors": [], "verifyUrl": A.base + "verify.json",
         "blockProcesses": [p for p in A.block.split(",") if p], "warnProcesses": [p for p in A.warn.split(",") if p],
         "blockExact": [], "warnExact": [], "check": check if A.check else []}
    if A.launcher:
        data = open(A.launcher, "rb").read()
        m["launcher"] = {"url": A.base + "Launcher.exe", "version": A.launcher_version, "sha256": sha(data), "size": len(data)}
    return json.dumps(m, indent=1).encode()


def skin():
    files = {}
    for d, _, names in os.walk(A.skin) if A.skin else []:
        for n in sorted(names):
            rel = os.path.relpath(os.path.join(d, n), A.skin).replace(os.sep, "/")
            data = open(os.path.join(d, n), "rb").read()
            files[rel] = {"url": A.base + "launcher/skin/" + rel, "sha256": sha(data), "bytes": len(data)}
    return json.dumps({"version": sha(json.dumps(files, sort_keys=True).encode())[:12], "files": files}).encode()


def stations():
    st = json.load(open(A.stations, encoding="utf-8")) if A.stations else []
    return [dict(s, stream_320="https://www.radiorecord.ru/stream/%s" % s["prefix"]) for s in st]


def check_sig(body, header):
    if not A.key or not header:
        return False
    mac = hmac.new(A.keybytes, body, hashlib.sha256).digest()
    return hmac.compare_digest(base64.b64encode(mac).decode(), header.strip())


class Http(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        log("http.log", "%s %s" % (self.address_string(), fmt % args))

    def send(self, code, body=b"", ctype="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        try:
            body = self.route(path)
        except Exception as e:  # a file that vanished between listing and reading
            log("http.log", "error %s: %s" % (path, e))
            body = None
        if body is None:
            self.send(404, b"not found", "text/plain")
        else:
            self.send(200, body, "application/json" if path.endswith((".json", "/")) else "application/octet-stream")

    do_HEAD = do_GET

    def route(self, path):
        from urllib.parse import unquote
        path = unquote(path)
        if path == "/manifest.win64.json":
            return manifest()
        if path == "/manifest.win64.json.gz":
            return gzip.compress(manifest(), mtime=0)
        if path == "/manifest.win64.sig":
            return base64.b64encode(openssl("dgst", "-sha256", "-sign", A.signkey, data=manifest()))
        if path == "/verify.json":
            return json.dumps([{"path": r, "size": os.path.getsize(f), "sha256": sha(open(f, "rb").read())}
                               for r, f in client_files()]).encode()
        if path == "/Launcher.exe" and A.launcher:
            return open(A.launcher, "rb").read()
        if path.startswith("/files/"):
            rel = path[len("/files/"):]
            gz = rel.endswith(".gz")
            full = os.path.realpath(os.path.join(A.client, rel[:-3] if gz else rel))
            if not full.startswith(os.path.realpath(A.client) + os.sep) or not os.path.isfile(full):
                return None
            data = open(full, "rb").read()
            return gzip.compress(data, mtime=0) if gz else data
        if path == "/launcher/skin.json":
            return skin()
        if path.startswith("/launcher/skin/") and A.skin:
            full = os.path.realpath(os.path.join(A.skin, path[len("/launcher/skin/"):]))
            ok = full.startswith(os.path.realpath(A.skin) + os.sep) and os.path.isfile(full)
            return open(full, "rb").read() if ok else None
        if path == "/api/stations/":
            return json.dumps({"result": {"stations": stations()}}).encode()
        if path == "/api/stations/now/":
            now = int(time.time() // 60)
            return json.dumps({"result": [{"id": s["id"], "track": {"artist": s["title"], "song": "Track %d" % now}}
                                          for s in stations()]}).encode()
        if path.startswith("/stream/"):
            return bytes(4096)
        if path == "/discord/widget.json":
            return json.dumps({"presence_count": A.discord_count}).encode()
        return None

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = self.path.split("?", 1)[0]
        if path not in ("/api/report", "/api/alive"):
            return self.send(404)
        ok = check_sig(body, self.headers.get("X-Signature"))
        log("site.jsonl", json.dumps({"path": path, "valid_signature": ok, "body": json.loads(body or b"{}")}))
        self.send(200 if ok or not A.key else 403, b"{}", "application/json")


class Threaded(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def read_exact(c, n):
    b = b""
    while len(b) < n:
        part = c.recv(n - len(b))
        if not part:
            raise EOFError
        b += part
    return b


def connect_server(c, addr):
    """The alive exchange: C1 04 F4 0A -> nonce; F4 0B [hwid 40][launcher 16][players 2][HMAC 32] -> 1/0."""
    with c:
        try:
            c.settimeout(10)
            head = read_exact(c, 4)
            if head != b"\xC1\x04\xF4\x0A":
                return
            nonce = secrets.token_bytes(8)
            c.sendall(b"\xC1\x0C\xF4\x0A" + nonce)
            head = read_exact(c, 4)
            if head[0] != 0xC1 or head[2:4] != b"\xF4\x0B":
                return
            body = read_exact(c, head[1] - 4)
            plain, mac = body[:58], body[58:90]
            ok = bool(A.key) and hmac.compare_digest(hmac.new(A.keybytes, nonce + plain, hashlib.sha256).digest(), mac)
            c.sendall(b"\xC1\x05\xF4\x0B" + (b"\x01" if ok else b"\x00"))
            hwid = plain[:40].split(b"\0")[0].decode("ascii", "replace")
            ver = plain[40:56].split(b"\0")[0].decode("ascii", "replace")
            log("connectserver.log", "%s beat hwid=%s launcher=%s players=%d %s" % (
                time.strftime("%H:%M:%S"), hwid, ver, plain[56] | plain[57] << 8, "accepted" if ok else "refused"))
        except EOFError:
            pass  # a bare connect: the launcher's server status probe
        except OSError as e:
            log("connectserver.log", "connection from %s dropped: %s" % (addr[0], e))


def discord_ipc(c):
    """Discord's IPC: [op int32][len int32][json]; handshake answered with READY, frames logged."""
    with c:
        try:
            while True:
                op, n = struct.unpack("<ii", read_exact(c, 8))
                msg = json.loads(read_exact(c, n) or b"{}")
                if op == 0:
                    reply = {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1, "user": {"username": "stand-in"}}}
                    log("discord.jsonl", json.dumps({"handshake": msg}))
                elif op == 1:
                    log("discord.jsonl", json.dumps(msg))
                    reply = {"cmd": msg.get("cmd"), "evt": None, "nonce": msg.get("nonce"), "data": msg.get("args")}
                elif op == 3:
                    op, reply = 4, msg
                else:
                    return
                out = json.dumps(reply).encode()
                c.sendall(struct.pack("<ii", 1 if op != 4 else 4, len(out)) + out)
        except (EOFError, OSError, ValueError):
            pass


def serve_tcp(sock, handler):
    while True:
        c, addr = sock.accept()
        threading.Thread(target=handler, args=(c, addr) if handler is connect_server else (c,), daemon=True).start()


def main():
    global A
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--root", required=True, help="folder for keys, certificate and logs")
    p.add_argument("--client", default=".", help="the client files the manifest describes")
    p.add_argument("--delete", default="", help="comma-separated client paths the manifest deletes")
    p.add_argument("--block", default="", help="process masks the manifest blocks")
    p.add_argument("--warn", default="", help="process masks the manifest warns about")
    p.add_argument("--check", action="store_true", help="list the client files in the manifest's check list")
    p.add_argument("--version", default="1")
    p.add_argument("--pack-from", type=int, default=4096, help="files this large get a .gz copy")
    p.add_argument("--launcher", default="", help="a launcher build to offer for self-update")
    p.add_argument("--launcher-version", default="0.0.0")
    p.add_argument("--skin", default="", help="folder of skin files")
    p.add_argument("--stations", default="", help="JSON list of {id, prefix, title}")
    p.add_argument("--discord-count", type=int, default=0)
    p.add_argument("--key", default="", help="the launcher key file (base64)")
    p.add_argument("--http-port", type=int, default=8080, help="0: no HTTP (e.g. a ConnectServer alone)")
    p.add_argument("--https-port", type=int, default=0)
    p.add_argument("--cs-port", type=int, default=0, help="ConnectServer port on 127.0.0.1")
    p.add_argument("--discord-socket", default="", help="e.g. /tmp/CoreFxPipe_discord-ipc-0")
    p.add_argument("--base", default="", help="address the manifest names for files (default: the plain port)")
    p.add_argument("--cert-dir", default="/var/tmp/mulauncher-stand-in", help="the HTTPS certificate that setup.sh trusts")
    p.add_argument("--cert-only", action="store_true", help="make the HTTPS certificate and exit (setup.sh)")
    p.add_argument("--hosts", default="www.patch.galvivan.example,launcher.example,www.radiorecord.ru,galvivan.example")
    A = p.parse_args()
    A.hosts = A.hosts.split(",")
    os.makedirs(A.root, exist_ok=True)
    if A.cert_only:
        print(ensure_cert()[0])
        return
    A.keybytes = base64.b64decode(open(A.key).read().strip()) if A.key else b""
    A.base = A.base or "http://127.0.0.1:%d/" % A.http_port
    if A.http_port:
        A.signkey, xml = ensure_key()
        print("manifest public key:", xml, flush=True)

    servers = [Threaded(("127.0.0.1", A.http_port), Http)] if A.http_port else []
    if A.https_port:
        cert, key = ensure_cert()
        s = Threaded(("127.0.0.1", A.https_port), Http)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(cert, key)
        s.socket = ctx.wrap_socket(s.socket, server_side=True)
        servers.append(s)
    for s in servers:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    if A.cs_port:
        cs = socket.create_server(("127.0.0.1", A.cs_port), reuse_port=True)
        threading.Thread(target=serve_tcp, args=(cs, connect_server), daemon=True).start()
    if A.discord_socket:
        if os.path.exists(A.discord_socket):
            os.unlink(A.discord_socket)
        ds = socket.socket(socket.AF_UNIX)
        ds.bind(A.discord_socket)
        ds.listen()
        threading.Thread(target=serve_tcp, args=(ds, discord_ipc), daemon=True).start()
    print("serving: http %d%s%s%s" % (A.http_port, ", https %d" % A.https_port if A.https_port else "",
                                       ", ConnectServer %d" % A.cs_port if A.cs_port else "",
                                       ", discord " + A.discord_socket if A.discord_socket else ""), flush=True)
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
