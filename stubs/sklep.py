# Stand-in for the online shop, for runs and tests here: checks the token, serves the orders from a file and keeps what it receives for a look (GET).
"""python3 stubs/sklep.py PORT TOKEN ORDERS.xml, on 127.0.0.1:PORT."""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

kept = {'/produkty': b'', '/powiadomienie': b''}


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        code, out = 200, b''
        if query.get('token', [''])[0] != sys.argv[2]:
            code = 403
        elif url.path == '/zamowienia' and body is None:
            out = open(sys.argv[3], 'rb').read()
        elif url.path in kept and body is None:
            out = kept[url.path]
        elif url.path == '/produkty':
            kept[url.path] = body
        elif url.path == '/powiadomienie':
            kept[url.path] += query['kod'][0].encode() + b'\n'
        else:
            code = 404
        self.send_response(code)
        self.send_header('Content-Length', str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_GET(self):
        self.answer(None)

    def do_POST(self):
        self.answer(self.rfile.read(int(self.headers.get('Content-Length', 0))))


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
