#!/usr/bin/env python3
"""Stand-in for the update site and the account service the workbench talks to.

One HTTPS server on loopback (default https://localhost:8443/) serves both, with its state in
stubs/run/state.json:
  /updates/                the update site that src/UpdateSite.txt names: latest.json, versions.json,
                           versions/<version>.json, releases/<file> and account-service.json. The
                           manifests are signed with stubs/update-signing-key.xml, the private half
                           of src/UpdatePublicKey.xml (RSA PKCS#1 v1.5, SHA-256).
  /api/                    the account service: v1/login, v1/activation, v1/activate, v1/password,
                           v1/session, v1/profile (PATCH) and v1/logout.

Commands:
  site.py cert                                  make the self-signed localhost certificate
  site.py serve [--port 8443]                   run the server
  site.py user NAME [--password P] [--admin] [--disable]
        make or change a user; without --password the user awaits activation, with it the
        password is an initial one that must be replaced at the first sign-in
  site.py expire NAME                           end every session of a user
  site.py publish EXE VERSION DISPLAY [--notes TEXT]
        put a package on the site, e.g. publish BriveNix.exe 1.1.0.0 1.1
Python standard library only.
"""
import base64, hashlib, hmac, json, os, re, secrets, shutil, ssl, subprocess, sys, threading, time
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
RUN = os.environ.get("BRIVENIX_STUB_DIR", os.path.join(HERE, "run"))
STATE = os.path.join(RUN, "state.json")
RELEASES = os.path.join(RUN, "releases")
APP = "com.obrovia.workbench.windows.test"
CHANNEL = "stable"
PACKAGE_PREFIX = "OBROVIA-Workbench-Windows-v"
SESSION_SECONDS = int(os.environ.get("BRIVENIX_SESSION_SECONDS", "28800"))
MAX_FAILURES = 5
lock = threading.Lock()


def load():
    try:
        with open(STATE, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {"users": {}, "sessions": {}, "failures": {}, "releases": {}}


def save(state):
    os.makedirs(RUN, exist_ok=True)
    with open(STATE + ".tmp", "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1)
    os.replace(STATE + ".tmp", STATE)


def digest(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), bytes.fromhex(salt), 100000).hex()


def set_password(user, password):
    user["salt"] = secrets.token_hex(16)
    user["hash"] = digest(password, user["salt"])


def password_matches(user, password):
    return user.get("hash") is not None and hmac.compare_digest(user["hash"], digest(password, user["salt"]))


# --- signing -------------------------------------------------------------------------------

def read_key():
    root = ElementTree.parse(os.path.join(HERE, "update-signing-key.xml")).getroot()
    number = lambda name: int.from_bytes(base64.b64decode(root.find(name).text), "big")
    return number("Modulus"), number("D")


SHA256_PREFIX = bytes.fromhex("3031300d060960864801650304020105000420")


def sign(payload):
    modulus, exponent = read_key()
    size = (modulus.bit_length() + 7) // 8
    block = SHA256_PREFIX + hashlib.sha256(payload).digest()
    encoded = b"\x00\x01" + b"\xff" * (size - len(block) - 3) + b"\x00" + block
    signature = pow(int.from_bytes(encoded, "big"), exponent, modulus).to_bytes(size, "big")
    return json.dumps({"payload": base64.b64encode(payload).decode(),
                       "signature": base64.b64encode(signature).decode()}).encode()


def manifest(version, release):
    return sign(json.dumps({"app": APP, "version": version, "displayVersion": release["display"],
                            "channel": CHANNEL, "bytes": release["bytes"], "sha256": release["sha256"],
                            "notes": release.get("notes", "")}, ensure_ascii=False).encode("utf-8"))


def version_key(text):
    return tuple(int(part) for part in text.split("."))


# --- server --------------------------------------------------------------------------------

class Reply(Exception):
    def __init__(self, status, body=None):
        super().__init__(status)
        self.status, self.body = status, body if body is not None else {}


def profile(name, user, token=None):
    reply = {"username": name, "role": user.get("role", "user"), "settings": user.get("settings", {}),
             "avatar": user.get("avatar")}
    if token:
        reply["token"] = token
    return reply


def open_session(state, name, user):
    token = secrets.token_hex(32)
    state["sessions"][token] = {"user": name, "expires": time.time() + SESSION_SECONDS}
    state["failures"].pop(name, None)
    return profile(name, user, token)


def check_password(state, name, user, password):
    recent = [t for t in state["failures"].get(name, []) if t > time.time() - 60]
    if len(recent) >= MAX_FAILURES:
        raise Reply(429)
    if not password_matches(user, password):
        state["failures"][name] = recent + [time.time()]
        raise Reply(401)


def valid_password(value):
    return isinstance(value, str) and len(value) >= 8 and len(value.encode("utf-8")) <= 256


def account(state, method, route, body, bearer):
    users = state["users"]
    name = body.get("username") if isinstance(body.get("username"), str) else ""
    user = users.get(name.strip())
    if route == "v1/activation" and method == "POST":
        if user is None or user.get("disabled"):
            raise Reply(404)
        if user.get("active"):
            raise Reply(409)
        return {"username": name}
    if route == "v1/activate" and method == "POST":
        if user is None or user.get("disabled"):
            raise Reply(404)
        if user.get("active"):
            raise Reply(409)
        if not valid_password(body.get("password")):
            raise Reply(400)
        set_password(user, body["password"])
        user["active"], user["must_change"] = True, False
        return open_session(state, name, user)
    if route == "v1/login" and method == "POST":
        if user is None or user.get("disabled") or not user.get("active"):
            raise Reply(401)
        check_password(state, name, user, body.get("password") or "")
        if user.get("must_change"):
            raise Reply(428)
        return open_session(state, name, user)
    if route == "v1/password" and method == "POST":
        if user is None or user.get("disabled") or not user.get("active"):
            raise Reply(401)
        check_password(state, name, user, body.get("password") or "")
        if not user.get("must_change"):
            raise Reply(409)
        if not valid_password(body.get("newPassword")) or body["newPassword"] == body.get("password"):
            raise Reply(400)
        set_password(user, body["newPassword"])
        user["must_change"] = False
        return open_session(state, name, user)
    session = state["sessions"].get(bearer or "")
    if session is None or session["expires"] < time.time() or users.get(session["user"], {}).get("disabled"):
        state["sessions"].pop(bearer or "", None)
        raise Reply(401)
    owner, user = session["user"], users[session["user"]]
    if route == "v1/session" and method == "POST":
        return profile(owner, user)
    if route == "v1/profile" and method == "PATCH":
        changes, remove = body.get("settings") or {}, body.get("remove") or []
        if not isinstance(changes, dict) or not isinstance(remove, list):
            raise Reply(400)
        settings = user.setdefault("settings", {})
        for key in remove:
            settings.pop(str(key), None)
        settings.update({str(k): str(v) for k, v in changes.items()})
        if body.get("avatar") is not None:
            user["avatar"] = str(body["avatar"])
        return profile(owner, user)
    if route == "v1/logout" and method == "POST":
        del state["sessions"][bearer]
        return {}
    raise Reply(404)


def site_file(state, path):
    releases = state["releases"]
    if path == "account-service.json":
        host = "localhost:%d" % Handler.port
        return json.dumps({"apiBaseUrl": "https://%s/api/" % host}).encode()
    if path == "latest.json" and releases:
        newest = max(releases, key=version_key)
        return manifest(newest, releases[newest])
    if path == "versions.json":
        return sign(json.dumps({"app": APP, "channel": CHANNEL,
                                "versions": sorted(releases, key=version_key, reverse=True)}).encode())
    found = re.fullmatch(r"versions/(\d+\.\d+\.\d+\.\d+)\.json", path)
    if found and found.group(1) in releases:
        return manifest(found.group(1), releases[found.group(1)])
    found = re.fullmatch(r"releases/([\w.-]+\.exe)", path)
    if found and os.path.isfile(os.path.join(RELEASES, found.group(1))):
        with open(os.path.join(RELEASES, found.group(1)), "rb") as f:
            return f.read()
    raise Reply(404)


class Handler(BaseHTTPRequestHandler):
    port = 8443

    def handle_any(self, method):
        path = self.path.split("?", 1)[0]
        status, data, kind = 200, b"", "application/json"
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
            with lock:
                state = load()
                try:
                    if path.startswith("/updates/") and method == "GET":
                        data = site_file(state, path[len("/updates/"):])
                        kind = "application/octet-stream" if path.endswith(".exe") else kind
                    elif path.startswith("/api/"):
                        body = json.loads(raw.decode("utf-8")) if raw else {}
                        if not isinstance(body, dict):
                            raise Reply(400)
                        auth = self.headers.get("Authorization") or ""
                        bearer = auth[7:] if auth.startswith("Bearer ") else None
                        data = json.dumps(account(state, method, path[len("/api/"):], body, bearer),
                                          ensure_ascii=False).encode("utf-8")
                    else:
                        raise Reply(404)
                finally:
                    save(state)
        except Reply as reply:
            status, data = reply.status, json.dumps(reply.body).encode()
        except ValueError:
            status, data = 400, b"{}"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def do_PATCH(self):
        self.handle_any("PATCH")


def make_cert():
    os.makedirs(RUN, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                    "-addext", "basicConstraints=critical,CA:TRUE",
                    "-keyout", os.path.join(RUN, "localhost.key"), "-out", os.path.join(RUN, "localhost.crt")],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    print(os.path.join(RUN, "localhost.crt"))


def option(args, name, default=None):
    return args[args.index(name) + 1] if name in args else default


def main(args):
    command = args[0] if args else "serve"
    if command == "cert":
        make_cert()
    elif command == "serve":
        Handler.port = int(option(args, "--port", "8443"))
        server = ThreadingHTTPServer(("127.0.0.1", Handler.port), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(RUN, "localhost.crt"), os.path.join(RUN, "localhost.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
        print("serving https://localhost:%d/updates/ and /api/" % Handler.port, flush=True)
        server.serve_forever()
    elif command == "user":
        with lock:
            state = load()
            user = state["users"].setdefault(args[1], {"active": False, "settings": {}})
            if "--password" in args:
                set_password(user, option(args, "--password"))
                user["active"], user["must_change"] = True, True
            if "--admin" in args:
                user["role"] = "admin"
            user["disabled"] = "--disable" in args
            save(state)
    elif command == "expire":
        with lock:
            state = load()
            state["sessions"] = {k: v for k, v in state["sessions"].items() if v["user"] != args[1]}
            save(state)
    elif command == "publish":
        source, version, display = args[1], args[2], args[3]
        os.makedirs(RELEASES, exist_ok=True)
        target = os.path.join(RELEASES, PACKAGE_PREFIX + display + ".exe")
        shutil.copyfile(source, target)
        with open(target, "rb") as f:
            data = f.read()
        with lock:
            state = load()
            state["releases"][version] = {"display": display, "bytes": len(data),
                                          "sha256": hashlib.sha256(data).hexdigest(),
                                          "notes": option(args, "--notes", "")}
            save(state)
    else:
        sys.exit(__doc__)


if __name__ == "__main__":
    main(sys.argv[1:])
