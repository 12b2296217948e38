#!/usr/bin/env python3
"""Stand-in for the ShortcutToolkit cloud server, which is not available here: a small working replacement that
answers only the calls the client makes (login, logout, the account's host list, the login history, announcements).
Binds 127.0.0.1 on the port given; keeps its data in a JSON file (default cloud_data.json beside this script).
Usage: python3 stubs/cloud_server.py PORT [DATA_FILE]
An email not seen before is registered at its first login. Announcements are read from the data file's "ads" list:
[{"text": "...", "link": "https://..."}]."""
import hashlib, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "cloud_data.json")
LOCK = threading.Lock()
SESSIONS = {}


def load():
    try:
        with open(DATA, encoding="utf-8") as f:
            data = json.load(f)
    except (OSError, ValueError):
        data = {}
    for k in ("users", "audit"):
        data.setdefault(k, {})
    data.setdefault("ads", [])
    return data


def save(data):
    with open(DATA + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)
    os.replace(DATA + ".tmp", DATA)


def pwd_hash(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode(), salt.encode(), 100000).hex()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            return {}

    def user(self):
        auth = self.headers.get("Authorization", "")
        return SESSIONS.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/ads":
            return self.reply(200, {"ok": True, "items": load()["ads"]})
        email = self.user()
        if not email:
            return self.reply(401, {"ok": False, "msg": "未登录或会话已过期"})
        data = load()
        if url.path == "/api/servers":
            return self.reply(200, {"ok": True, "servers": data["users"][email].get("servers", [])})
        if url.path == "/api/audit":
            q = parse_qs(url.query)
            page, size = max(1, int(q.get("page", ["1"])[0])), max(1, int(q.get("size", ["20"])[0]))
            items = list(reversed(data["audit"].get(email, [])))
            return self.reply(200, {"ok": True, "total": len(items), "items": items[(page - 1) * size:page * size]})
        self.reply(404, {"ok": False, "msg": "未知接口"})

    def do_PUT(self):
        email = self.user()
        if not email:
            return self.reply(401, {"ok": False, "msg": "未登录或会话已过期"})
        if urlparse(self.path).path != "/api/servers":
            return self.reply(404, {"ok": False, "msg": "未知接口"})
        servers = self.body().get("servers")
        if not isinstance(servers, list):
            return self.reply(400, {"ok": False, "msg": "缺少 servers 列表"})
        with LOCK:
            data = load()
            data["users"][email]["servers"] = servers
            save(data)
        self.reply(200, {"ok": True})

    def do_POST(self):
        path, req = urlparse(self.path).path, self.body()
        if path == "/api/logout":
            SESSIONS.pop(self.headers.get("Authorization", "")[7:], None)
            return self.reply(200, {"ok": True})
        if path != "/api/login":
            return self.reply(404, {"ok": False, "msg": "未知接口"})
        email, password = str(req.get("email", "")).strip().lower(), str(req.get("password", ""))
        if not email or not password:
            return self.reply(400, {"ok": False, "msg": "邮箱和密码不能为空"})
        with LOCK:
            data = load()
            user = data["users"].get(email)
            action, ok = "login", True
            if user is None:
                salt = secrets.token_hex(8)
                user = data["users"][email] = {"salt": salt, "hash": pwd_hash(password, salt), "servers": []}
                action = "register"
            elif pwd_hash(password, user["salt"]) != user["hash"]:
                ok = False
            data["audit"].setdefault(email, []).append({
                "action": action, "result": "success" if ok else "failed", "fail_reason": "" if ok else "密码错误",
                "device_name": str(req.get("device_name", "")), "os_info": str(req.get("os_info", "")),
                "ip_address": self.client_address[0], "created_at": time.strftime("%Y-%m-%d %H:%M:%S")})
            save(data)
        if not ok:
            return self.reply(401, {"ok": False, "msg": "密码错误"})
        token = secrets.token_hex(16)
        SESSIONS[token] = email
        self.reply(200, {"ok": True, "token": token})

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
