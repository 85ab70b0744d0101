#!/usr/bin/env python3
"""Stand-in for the vendor's HTTPS update feeds: an HTTP proxy on 127.0.0.1 that answers
CONNECT host:443 with TLS (a certificate for that host, signed by a local CA) and serves
GET requests from a folder per host: <root>/<host>/<path>. Contacts no other address.
Usage: feed.py ROOT PORT CERTDIR"""
import os, socketserver, ssl, subprocess, sys
from http.server import BaseHTTPRequestHandler

ROOT, PORT, CERTS = sys.argv[1], int(sys.argv[2]), sys.argv[3]


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def certificate(host):
    """The certificate and key for host, made and signed by the local CA on first use."""
    crt, key = os.path.join(CERTS, host + ".crt"), os.path.join(CERTS, host + ".key")
    if not os.path.exists(crt):
        ext = os.path.join(CERTS, host + ".ext")
        with open(ext, "w") as f:
            f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
        openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-subj", "/CN=" + host, "-out", crt + ".csr")
        openssl("x509", "-req", "-in", crt + ".csr", "-CA", os.path.join(CERTS, "ca.crt"), "-CAkey", os.path.join(CERTS, "ca.key"),
                "-CAcreateserial", "-days", "825", "-sha256", "-extfile", ext, "-out", crt)
    return crt, key


class Feed(BaseHTTPRequestHandler):
    host = None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*certificate(host))
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = context.wrap_socket(self.connection, server_side=True)
            Tunnel(tls, self.client_address, self.server, host)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS with %s failed: %s", host, e)
        self.close_connection = True

    def do_GET(self):
        host, path = self.host, self.path
        if path.startswith("http://"):
            host, _, path = path[7:].partition("/")
            path = "/" + path
        file = os.path.normpath(os.path.join(ROOT, host, path.split("?")[0].lstrip("/")))
        if not file.startswith(os.path.abspath(ROOT)) or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Tunnel(Feed):
    def __init__(self, connection, address, server, host):
        self.host = host
        super().__init__(connection, address, server)


if __name__ == "__main__":
    ROOT = os.path.abspath(ROOT)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Feed) as server:
        server.serve_forever()
