# Stand-in for the Feuerfunk radio server: funk.html and its API on 127.0.0.1, http on 14321 (self-test) and
# https on 14322 (funk.example). One user, admin. Usage: python3 stubs/funk.py PASSWORD
import http.server, json, secrets, ssl, subprocess, sys, tempfile, threading

PAGE = open(__file__.replace(".py", ".html"), "rb").read()
sessions = set()


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, code, body=b"{}", kind="application/json", cookie=""):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        if cookie:
            self.send_header("Set-Cookie", f"session={cookie}; Path=/feuerfunk/")
        self.end_headers()
        self.wfile.write(body)

    def user(self):
        return any(f"session={token}" in self.headers.get("Cookie", "") for token in sessions)

    def do_GET(self):
        if self.path == "/feuerfunk/":
            self.reply(200, PAGE, "text/html; charset=utf-8")
        else:
            self.reply(200 if self.user() else 401, json.dumps({"user": "admin", "vehicles": ["HLF 20", "DLK 23", "RTW 1"]}).encode())

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or "{}")
        if body.get("username") == "admin" and body.get("password") == sys.argv[1]:
            sessions.add(token := secrets.token_hex(16))
            self.reply(200, cookie=token)
        else:
            self.reply(401)

    def log_message(self, *args):
        pass


def serve(port, tls):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    if tls:
        key, cert = tempfile.mktemp(), tempfile.mktemp()
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=funk.example", "-keyout", key, "-out", cert],
                       check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever).start()


serve(14321, False)
serve(14322, True)
