#!/usr/bin/env python3
# Stand-in for the maker's LMS gateway, which can't be had here. It is the proxy that http_proxy names: it takes
# CONNECT for the two gateway hosts, ends TLS itself, answers the gateway URL, answers the update query of the
# SDK wrapper stand-in (stubs/SeclmsWrapper) from a catalog and serves the files published in it.
# Usage: gateway.py CATALOG CERT KEY; prints the loopback port it listens on.
import json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOSTS = ('v3.lms-gateway.example', 'test.lms-gateway.example')
catalog_path, cert, key = sys.argv[1:4]
folder = os.path.dirname(os.path.abspath(catalog_path))
with open(catalog_path) as f:
    catalog = json.load(f)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


def numbers(version):
    return tuple(int(part) for part in version.split('.'))


class Gateway(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    host = '-'

    def do_CONNECT(self):
        self.host = self.path.split(':')[0]
        if self.host not in HOSTS:
            return self.answer(403, 'not a gateway host')
        self.send_response(200)
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')

    def do_GET(self):
        url = urlsplit(self.path)
        query = {name: values[0] for name, values in parse_qs(url.query).items()}
        files = {entry['file'] for entry in catalog}
        if url.path.startswith('/files/') and url.path[7:] in files:
            with open(os.path.join(folder, url.path[7:]), 'rb') as f:
                return self.answer(200, f.read())
        if url.path != '/lms/ag/SVCGW':
            return self.answer(404, 'not found')
        if not query:
            return self.answer(200, 'LMS gateway')
        try:
            installed = numbers(query['version'])
        except (KeyError, ValueError):
            return self.answer(400, 'cannot compare the installed version')
        published = [entry for entry in catalog
                     if (entry['productId'], entry['extension']) == (query.get('productId'), query.get('extension'))]
        newest = max(published, key=lambda entry: numbers(entry['version']), default=None)
        if newest is None or numbers(newest['version']) <= installed:
            return self.answer(200, 'none')
        self.answer(200, '%s\nhttps://%s/files/%s\n%s' % (newest['version'], self.host, newest['file'], newest['summary']))

    def answer(self, status, body):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write('gateway %s: %s\n' % (self.host, format % args))


server = ThreadingHTTPServer(('127.0.0.1', 0), Gateway)
print(server.server_address[1], flush=True)
server.serve_forever()
