#!/usr/bin/env python3
"""Stand-in for the platform server, the CDN and the error-log collector, on 127.0.0.1 only.

Serves the files under www/ for any host, so it also answers as the HTTP proxy that the start
command sets; answers the platform's init POST with www/init.json ("{host}" becomes the host the
request was sent to, so the CDN points back here; when the POST has a "key", "data" is sent as
DesEncrypt.Encode makes it: DES-CBC, key and IV the key's ASCII bytes, PKCS7, base64, with the
cryptography package); appends error-log POSTs to error.log and prints
them. Usage: server.py [PORT] (default 8765).
"""
import base64
import http.server
import json
import os
import sys
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
WWW = os.path.join(HERE, "www")
ERROR_LOG = os.path.join(HERE, "error.log")


def des_encode(text, key):
    from cryptography.hazmat.decrepit.ciphers.algorithms import TripleDES
    from cryptography.hazmat.primitives import padding
    from cryptography.hazmat.primitives.ciphers import Cipher, modes
    padder = padding.PKCS7(64).padder()
    data = padder.update(text.encode("utf-8")) + padder.finalize()
    # TripleDES with the same 8 bytes three times is single DES.
    encryptor = Cipher(TripleDES(key * 3), modes.CBC(key)).encryptor()
    return base64.b64encode(encryptor.update(data) + encryptor.finalize()).decode("ascii")


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        # A proxy request names the whole URL, a direct one only the path: both end in the path.
        path = urllib.parse.urlsplit(self.path).path
        file = os.path.normpath(os.path.join(WWW, urllib.parse.unquote(path).lstrip("/")))
        if not file.startswith(WWW + os.sep) or not os.path.isfile(file):
            self.reply(404, b"not found")
            return
        with open(file, "rb") as f:
            self.reply(200, f.read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = urllib.parse.parse_qs(body)
        if urllib.parse.urlsplit(self.path).path.endswith("log_error.php"):
            entry = " ".join("%s=%s" % (k, v[0]) for k, v in form.items())
            with open(ERROR_LOG, "a", encoding="utf-8") as f:
                f.write(entry + "\n")
            print("error log: " + entry, flush=True)
            self.reply(200, b"ok")
            return
        print("init request: " + " ".join("%s=%s" % (k, v[0]) for k, v in form.items()), flush=True)
        with open(os.path.join(WWW, "init.json"), encoding="utf-8") as f:
            init = f.read().replace("{host}", self.headers.get("Host", "127.0.0.1"))
        if "key" in form:
            answer = json.loads(init)
            answer["data"] = des_encode(json.dumps(answer["data"]), form["key"][0].encode("ascii"))
            init = json.dumps(answer)
        self.reply(200, init.encode("utf-8"))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("server on http://127.0.0.1:%d/" % port, flush=True)
    server.serve_forever()
