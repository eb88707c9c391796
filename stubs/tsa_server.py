#!/usr/bin/env python3
"""Stand-in for an RFC 3161 time-stamp authority, on 127.0.0.1 only.

Each POSTed time-stamp request is answered by `openssl ts -reply`, which signs the request's
imprint with the TSA key and certificate given here, copies the nonce, takes the requested policy
(or the default one) and includes the certificate when the request asks for it. Started with a
user name, it refuses (401) a request without those Basic credentials.

usage: tsa_server.py PORT TSA_CERT TSA_KEY [USER PASSWORD]
"""
import base64
import os
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer

DEFAULT_POLICY = "1.2.3.4.1"
OTHER_POLICIES = "1.2.3.4.5"


def write_config(folder, cert, key):
    path = os.path.join(folder, "tsa.cnf")
    with open(path, "w") as config:
        config.write(f"""[tsa]
default_tsa = stand_in
[stand_in]
serial = {folder}/serial
signer_cert = {cert}
signer_key = {key}
signer_digest = sha256
default_policy = {DEFAULT_POLICY}
other_policies = {OTHER_POLICIES}
digests = sha1, sha256, sha384, sha512
accuracy = secs:1, millisecs:500
ordering = no
tsa_name = yes
ess_cert_id_alg = sha256
""")
    with open(os.path.join(folder, "serial"), "w") as serial:
        serial.write("01\n")
    return path


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.server.credentials and self.headers.get("Authorization") != "Basic " + self.server.credentials:
            self.send_error(401, "Unauthorized")
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with tempfile.TemporaryDirectory() as work:
            query, reply = os.path.join(work, "q.tsq"), os.path.join(work, "r.tsr")
            with open(query, "wb") as request:
                request.write(body)
            done = subprocess.run(["openssl", "ts", "-reply", "-config", self.server.config, "-queryfile", query,
                                   "-out", reply], capture_output=True)
            if done.returncode != 0:
                self.send_error(400, "Bad time-stamp request")
                return
            with open(reply, "rb") as response:
                data = response.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def main():
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = HTTPServer(("127.0.0.1", port), Handler)
    server.config = write_config(tempfile.mkdtemp(prefix="tsa-"), os.path.abspath(cert), os.path.abspath(key))
    server.credentials = base64.b64encode(f"{sys.argv[4]}:{sys.argv[5]}".encode()).decode() if len(sys.argv) > 5 else None
    print(f"time-stamp server on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
