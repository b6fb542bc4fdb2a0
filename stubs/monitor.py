#!/usr/bin/env python3
"""Stand-in for the monitor's log listener: listens on 127.0.0.1 at the port given as its
argument, answers each POST with 200 and prints each body on a line of its own."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        print(body.decode('utf-8'), flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, format, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
