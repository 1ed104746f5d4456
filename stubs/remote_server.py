#!/usr/bin/env python3
"""Stand-in for the remote game server and its login site, which are not part of this project.

Usage: remote_server.py CLIENT_FOLDER [ID:PASSWORD ...]

It makes a self-signed certificate with openssl, serves TLS 1.2 on a free 127.0.0.1 port, issues one account and
writes into CLIENT_FOLDER the client-connection.json that pins the certificate and the account's profile,
account.bootstrap. Each connection's handshake (4-byte big-endian length, then JSON) is answered with byte 0 when its
member and ticket were issued here and its service is directory or game, else 1; after a 0 it speaks the local server
stand-in's exchange. Given accounts, it also serves a plain login site over HTTP on a free 127.0.0.1 port, whose
api/login, api/guest, api/heartbeat and api/logout issue and end the tickets that the server accepts, and writes
launcher-login.json naming it. It prints a line for each handshake and call, and runs until stopped.
"""
import hashlib
import http.server
import itertools
import json
import os
import secrets
import socketserver
import ssl
import subprocess
import sys
import tempfile
import threading

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), 'tools'))
from run_local_server import converse  # noqa: E402

tickets = {}
accounts = {}
guests = itertools.count(1)


def say(*words):
    print(*words, flush=True)


def live(member, ticket):
    return ticket in tickets and tickets[ticket] == member


def field(key, value):
    data = value.encode('cp949')
    return '%s:%d=%s' % (key, len(data), value)


class Gateway(socketserver.ThreadingTCPServer):
    daemon_threads = True

    def __init__(self):
        folder = tempfile.mkdtemp()
        cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-subj',
                        '/CN=127.0.0.1', '-keyout', key, '-out', cert], check=True, capture_output=True)
        with open(cert) as pem:
            self.pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert(pem.read())).hexdigest()
        self.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        self.tls.minimum_version = self.tls.maximum_version = ssl.TLSVersion.TLSv1_2
        self.tls.load_cert_chain(cert, key)
        super().__init__(('127.0.0.1', 0), Handshake)
        self.port = self.server_address[1]

    def issue(self, member):
        ticket = secrets.token_hex(32)
        tickets[ticket] = member
        return {'ok': True, 'member': member, 'ticket': ticket,
                'bootstrap': 'metp://127.0.0.1:%d/tet4;%s&%s' % (self.port, field('k3e', member), field('k8e', ticket)),
                'connection': {'server_host': '127.0.0.1', 'server_port': self.port, 'certificate_sha256': self.pin}}


class Handshake(socketserver.BaseRequestHandler):
    def handle(self):
        try:
            with self.server.tls.wrap_socket(self.request, server_side=True) as stream:
                reader = stream.makefile('rb')
                request = json.loads(reader.read(int.from_bytes(reader.read(4), 'big')))
                member, service = request.get('member'), request.get('service')
                accepted = live(member, request.get('ticket')) and service in ('directory', 'game')
                say('accepted' if accepted else 'refused', service, 'handshake of', member)
                stream.sendall(b'\0' if accepted else b'\1')
                if accepted:
                    converse(reader, stream.makefile('wb'), service, '127.0.0.1:%d' % request['port'], member)
        except (OSError, ValueError) as error:
            say('connection failed:', error)


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer(200, 'h-tetra login site stand-in: sign-up is not served here.\n', 'text/plain; charset=utf-8')

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers['Content-Length'])) or b'{}')
        member, ticket, user = body.get('member'), body.get('ticket'), body.get('id')
        if self.path == '/api/login' and user in accounts and accounts[user] == body.get('password'):
            status, data = 200, self.server.gateway.issue(user)
        elif self.path == '/api/login':
            status, data = 401, {'error': '아이디 또는 비밀번호가 올바르지 않습니다.'}
        elif self.path == '/api/guest':
            status, data = 200, self.server.gateway.issue('guest%d' % next(guests))
        elif self.path == '/api/heartbeat':
            status, data = (200, {'ok': True}) if live(member, ticket) else (401, {'error': '로그인이 만료되었습니다.'})
        elif self.path == '/api/logout':
            if live(member, ticket):
                del tickets[ticket]
            status, data = 200, {'ok': True}
        else:
            status, data = 404, {'error': '없는 요청입니다.'}
        say('site:', self.path, status, data.get('member') or member or user)
        self.answer(status, json.dumps(data), 'application/json')

    def answer(self, status, text, kind):
        body = text.encode()
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def write(folder, name, text):
    with open(os.path.join(folder, name + '.tmp'), 'w', encoding='cp949') as file:
        file.write(text)
    os.replace(os.path.join(folder, name + '.tmp'), os.path.join(folder, name))


def main():
    client = sys.argv[1]
    accounts.update(entry.split(':', 1) for entry in sys.argv[2:])
    gateway = Gateway()
    account = gateway.issue('player')
    if accounts:
        site = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Site)
        site.gateway = gateway
        threading.Thread(target=site.serve_forever, daemon=True).start()
        write(client, 'launcher-login.json', json.dumps({'website': 'http://127.0.0.1:%d/' % site.server_address[1]}))
        say('login site on http://127.0.0.1:%d/ for %s' % (site.server_address[1], ', '.join(accounts)))
    write(client, 'account.bootstrap', account['bootstrap'] + '\n')
    write(client, 'client-connection.json', json.dumps(account['connection']))
    say('process %d serves TLS 1.2 on 127.0.0.1:%d for member %s' % (os.getpid(), gateway.port, account['member']))
    gateway.serve_forever()


if __name__ == '__main__':
    main()
