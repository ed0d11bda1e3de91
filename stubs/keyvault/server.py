#!/usr/bin/env python3
"""Stand-in for the cloud key vault and its sign-in, for runs and tests on this machine only.

Sign-in: an App Service style managed identity endpoint over plain http on 127.0.0.1; a GET of
/msi/token with the X-IDENTITY-HEADER header gets this server's bearer token.
Vault: https on 127.0.0.1, reached as kv.localhost (see setup.sh). GET /secrets/{name}, with an
optional version segment, answers 401 with the vault's challenge when the token is missing, else
the secret read from the file of that name in the secrets folder, or 404.

Usage: server.py IDENTITY_PORT VAULT_PORT SECRETS_DIR CERT_FILE KEY_FILE
"""
import json
import os
import ssl
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

identity_port, vault_port = int(sys.argv[1]), int(sys.argv[2])
secrets_dir, cert_file, key_file = sys.argv[3:6]
# One token for every start: the sign-in client keeps a token for the life of its process.
TOKEN = "key-vault-stand-in-token"
CHALLENGE = 'Bearer authorization="https://login.microsoftonline.com/common", resource="https://localhost"'


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, headers=()):
        data = json.dumps(body).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class IdentityHandler(Handler):
    def do_GET(self):
        if urllib.parse.urlsplit(self.path).path != "/msi/token" or not self.headers.get("X-IDENTITY-HEADER"):
            return self.answer(400, {"error": "invalid_request"})
        expires_on = str(int(time.time()) + 3600)
        self.answer(200, {"access_token": TOKEN, "expires_on": expires_on, "token_type": "Bearer"})


class VaultHandler(Handler):
    def do_GET(self):
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.answer(401, {"error": {"code": "Unauthorized"}}, [("WWW-Authenticate", CHALLENGE)])
        parts = urllib.parse.urlsplit(self.path).path.strip("/").split("/")
        path = os.path.join(secrets_dir, parts[1]) if len(parts) in (2, 3) and parts[0] == "secrets" else ""
        if not os.path.isfile(path):
            return self.answer(404, {"error": {"code": "SecretNotFound"}})
        with open(path, encoding="utf-8") as secret:
            value = secret.read()
        self.answer(200, {"value": value, "id": f"https://kv.localhost:{vault_port}/secrets/{parts[1]}"})


identity = ThreadingHTTPServer(("127.0.0.1", identity_port), IdentityHandler)
vault = ThreadingHTTPServer(("127.0.0.1", vault_port), VaultHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert_file, key_file)
vault.socket = context.wrap_socket(vault.socket, server_side=True)
threading.Thread(target=identity.serve_forever, daemon=True).start()
print("ready", flush=True)
vault.serve_forever()
