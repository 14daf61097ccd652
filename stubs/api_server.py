#!/usr/bin/env python3
"""Stand-in for the VPN service's REST API, which can't be had here.

Serves, on 127.0.0.1, the paths and bodies that ApiClient sends and reads: accounts, e-mail and
password-reset codes, bearer tokens, plans, servers, subscriptions, usage and WireGuard configs.
State starts from data.json beside this file and lives in memory. Codes stand in for e-mail: each
is appended, with its address, to the file named by --outbox, and printed.

    python3 stubs/api_server.py --port 8765 --outbox /tmp/outbox.txt
"""
import argparse, base64, json, os, re, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

lock = threading.Lock()
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"), encoding="utf-8") as f:
    data = json.load(f)
tokens = {}            # token -> user id
email_codes = {}       # e-mail -> code waiting to be verified
verified_emails = set()
reset_codes = {}       # e-mail -> password-reset code
outbox_path = None


def public_user(user):
    return {"id": user["id"], "firstName": user["firstName"], "lastName": user["lastName"], "email": user["email"],
            "subscriptions": [{"id": s["id"], "status": s["status"]} for s in user["subscriptions"]]}


def find_user(email):
    return next((u for u in data["users"] if u["email"].lower() == (email or "").strip().lower()), None)


def send_code(email):
    code = f"{secrets.randbelow(10 ** 6):06d}"
    with open(outbox_path, "a", encoding="utf-8") as f:
        f.write(f"{email} {code}\n")
    print(f"code for {email}: {code}", flush=True)
    return code


def private_key():
    key = bytearray(os.urandom(32))
    key[0] &= 248
    key[31] = (key[31] & 127) | 64
    return base64.b64encode(bytes(key)).decode()


def invalid(field, message):
    return 422, {"message": message, "errors": {field: [message]}}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        path = url.path[len("/api"):] if url.path.startswith("/api/") else None
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}") if length else {}
        except ValueError:
            body = {}
        if not isinstance(body, dict):
            body = {}
        with lock:
            status, payload = self.dispatch(method, path, query, body)
        raw = payload.encode() if isinstance(payload, str) else json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain" if isinstance(payload, str) else "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def current_user(self):
        auth = self.headers.get("Authorization") or ""
        user_id = tokens.get(auth[len("Bearer "):]) if auth.startswith("Bearer ") else None
        return next((u for u in data["users"] if u["id"] == user_id), None)

    def dispatch(self, method, path, query, body):
        email = (body.get("email") or "").strip()
        if (method, path) == ("POST", "/auth/login"):
            user = find_user(email)
            if not user or user["password"] != body.get("password"):
                return 401, {"success": False, "message": "These credentials do not match our records."}
            token = secrets.token_hex(20)
            tokens[token] = user["id"]
            return 200, {"success": True, "message": "Logged in successfully.", "token": token, "data": public_user(user)}

        if (method, path) == ("POST", "/auth/register"):
            if find_user(email):
                return invalid("email", "The email has already been taken.")
            if email.lower() not in verified_emails:
                return invalid("email", "The email has not been verified.")
            plan = next((p for p in data["plans"] if p["id"] == body.get("planId")), None)
            if not plan:
                return invalid("planId", "The selected plan is invalid.")
            if len(body.get("password") or "") < 8:
                return invalid("password", "The password must be at least 8 characters.")
            user_id = max(u["id"] for u in data["users"]) + 1
            subscription_id = max(s["id"] for u in data["users"] for s in u["subscriptions"]) + 1
            # No payment is taken here, so the new subscription waits unpaid.
            data["users"].append({"id": user_id, "firstName": body.get("firstName") or "", "lastName": body.get("lastName") or "",
                                  "email": email, "phoneNumber": body.get("phoneNumber") or "", "password": body["password"],
                                  "subscriptions": [{"id": subscription_id, "status": "pending", "planId": plan["id"],
                                                     "address": f"10.66.{subscription_id // 250}.{subscription_id % 250 + 2}/32",
                                                     "usedBytes": 0, "totalBytes": 0}]})
            verified_emails.discard(email.lower())
            return 201, {"message": "Registration successful."}

        if (method, path) == ("POST", "/email/send-code"):
            if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
                return invalid("email", "The email must be a valid email address.")
            if find_user(email):
                return invalid("email", "The email has already been taken.")
            email_codes[email.lower()] = send_code(email)
            return 200, {"message": "A verification code has been sent to your email."}

        if (method, path) == ("POST", "/email/verify-code"):
            if not body.get("code") or email_codes.get(email.lower()) != body.get("code"):
                return invalid("code", "The verification code is invalid.")
            del email_codes[email.lower()]
            verified_emails.add(email.lower())
            return 200, {"message": "Email verified successfully."}

        if (method, path) == ("POST", "/auth/password/send-code"):
            if not find_user(email):
                return 404, {"message": "We can't find a user with that email address."}
            reset_codes[email.lower()] = send_code(email)
            return 200, {"message": "A password reset code has been sent to your email."}

        if method == "POST" and path in ("/auth/password/verify-code", "/auth/password/reset"):
            if not body.get("code") or reset_codes.get(email.lower()) != body.get("code"):
                return invalid("code", "The reset code is invalid.")
            if path == "/auth/password/verify-code":
                return 200, {"message": "The reset code is valid."}
            password = body.get("password") or ""
            if len(password) < 8:
                return invalid("password", "The password must be at least 8 characters.")
            if password != body.get("password_confirmation"):
                return invalid("password", "The password confirmation does not match.")
            find_user(email)["password"] = password
            del reset_codes[email.lower()]
            return 200, {"message": "Your password has been reset."}

        if (method, path) == ("GET", "/plans"):
            return 200, {"data": [{"id": p["id"], "name": p["name"], "price": p["price"]} for p in data["plans"]]}

        if (method, path) == ("GET", "/servers"):
            return 200, {"data": [{"code": s["code"], "country": s["country"], "city": s["city"]} for s in data["servers"]]}

        match = re.fullmatch(r"/servers/([^/]+)", path or "")
        if method == "GET" and match:
            server = next((s for s in data["servers"] if s["code"] == match.group(1)), None)
            if not server:
                return 404, {"message": "Server not found."}
            return 200, {"success": True, "data": {"code": server["code"], "country": server["country"], "city": server["city"]}}

        match = re.fullmatch(r"/subscriptions/(\d+)/wireguard/config", path or "")
        if path in ("/user", "/vpn/usage") or (method == "POST" and match):
            user = self.current_user()
            if not user:
                return 401, {"message": "Unauthenticated."}
            if path == "/user" and method == "GET":
                return 200, public_user(user)
            if path == "/vpn/usage" and method == "GET":
                subscription = next((s for s in user["subscriptions"] if s["status"] == "active"), user["subscriptions"][0])
                return 200, {"usedBytes": subscription["usedBytes"], "totalBytes": subscription["totalBytes"]}
            if match:
                return self.wireguard_config(user, int(match.group(1)), query)

        return 404, {"message": "Not found."}

    def wireguard_config(self, user, subscription_id, query):
        subscription = next((s for s in user["subscriptions"] if s["id"] == subscription_id), None)
        if not subscription:
            return 403, {"message": "This subscription does not belong to you."}
        if subscription["status"] != "active":
            return 403, {"message": "Your subscription is not active."}
        server = next((s for s in data["servers"] if s["code"] == query.get("server")), None)
        if not server:
            return 404, {"message": "Server not found."}
        lines = ["[Interface]", f"PrivateKey = {private_key()}", f"Address = {subscription['address']}", "DNS = 10.66.0.1"]
        if query.get("protocol") == "direct":
            lines.append("MTU = 1280")
        lines += ["", "[Peer]", f"PublicKey = {server['publicKey']}", f"Endpoint = {server['endpoint']}", "AllowedIPs = 0.0.0.0/0, ::/0", ""]
        return 200, "\n".join(lines)

    def log_message(self, fmt, *args):
        print("api: " + fmt % args, flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--outbox", required=True)
    args = parser.parse_args()
    outbox_path = args.outbox
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"API stand-in on http://127.0.0.1:{args.port}/api", flush=True)
    server.serve_forever()
