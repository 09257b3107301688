#!/usr/bin/env python3
"""Stand-in for the maker's web servers (update and server lists, patch host, diagnosis upload) and
for the game servers' ports, all on 127.0.0.1.

    python3 stubs/server.py PORT UPLOAD_DIR

The tool reaches it through http_proxy=http://127.0.0.1:PORT, so requests arrive with absolute
URLs. GET and HEAD serve stubs/www/<host>/<path>, 404 for what is not there. A POST to
diag.example/client/upload/ stores the report in UPLOAD_DIR as N.json and answers N; a POST to
diag.example/client/crossnetwork is accepted. Each Port that the served lists name is listened on
at 127.0.0.1. PORT 0 takes a free port; the port is printed once all is listening.
"""
import glob
import http.server
import os
import re
import socketserver
import sys
import threading
import urllib.parse

WWW = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'www')


class GameServer(socketserver.ThreadingTCPServer):
    # A game port accepts the connection and closes it.
    allow_reuse_address = True


class Handler(http.server.BaseHTTPRequestHandler):
    # HTTP/1.1, so that Mono's "Expect: 100-continue" on a POST is answered at once.
    protocol_version = 'HTTP/1.1'
    tLock = threading.Lock()

    def Reply(self, nCode, data=b'', bBody=True):
        self.send_response(nCode)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        if bBody:
            self.wfile.write(data)

    def Serve(self, bBody):
        url = urllib.parse.urlsplit(self.path)
        szFile = os.path.join(WWW, url.hostname or '', url.path.lstrip('/'))
        if not os.path.isfile(szFile):
            self.Reply(404, bBody=bBody)
            return
        with open(szFile, 'rb') as f:
            self.Reply(200, f.read(), bBody)

    def do_GET(self):
        self.Serve(True)

    def do_HEAD(self):
        self.Serve(False)

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        data = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if url.hostname == 'diag.example' and url.path == '/client/upload/':
            with Handler.tLock:
                nReport = len(os.listdir(self.server.szUploadDir)) + 1
                with open(os.path.join(self.server.szUploadDir, '%d.json' % nReport), 'wb') as f:
                    f.write(data)
            self.Reply(200, str(nReport).encode())
        elif url.hostname == 'diag.example' and url.path == '/client/crossnetwork':
            self.Reply(200)
        else:
            self.Reply(404)


def main():
    httpd = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    httpd.szUploadDir = sys.argv[2]
    os.makedirs(httpd.szUploadDir, exist_ok=True)

    tPorts = set()
    for szList in glob.glob(os.path.join(WWW, '*', '*')):
        with open(szList, 'rb') as f:
            tPorts.update(int(n) for n in re.findall(rb'Port="([0-9]+)"', f.read()))
    for nPort in tPorts:
        tGame = GameServer(('127.0.0.1', nPort), socketserver.BaseRequestHandler)
        threading.Thread(target=tGame.serve_forever, daemon=True).start()

    print(httpd.server_address[1], flush=True)
    httpd.serve_forever()


if __name__ == '__main__':
    main()
