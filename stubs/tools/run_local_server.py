#!/usr/bin/env python3
"""Stand-in for the game's local server, which is not part of this project.

It speaks only what the Tet4.exe stand-in asks: the directory (127.0.0.1:15000) answers each bootstrap line with
the game server's address, and the game server (127.0.0.1:15001) greets the bootstrap's member. It logs to
data/local-server.log under its working folder and runs until stopped.
"""
import logging
import os
import socketserver
import threading


def member_of(line):
    """The k3e field of a bootstrap line: fields follow ';' as key:length=value, joined by '&'."""
    rest = line.rstrip(b'\r\n').partition(b';')[2]
    while rest:
        key, _, rest = rest.partition(b':')
        length, _, rest = rest.partition(b'=')
        value, rest = rest[:int(length)], rest[int(length) + 1:]
        if key == b'k3e':
            return value.decode('cp949')
    return None


def converse(reader, writer, service, game_address, member=None):
    """The game's exchange on one connection: each line gets the game address, or a greeting."""
    for line in reader:
        answer = game_address if service == 'directory' else 'welcome ' + (member or member_of(line) or 'local')
        logging.info('%s: %s', service, answer)
        writer.write((answer + '\n').encode('cp949'))
        writer.flush()


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        converse(self.rfile, self.wfile, self.server.service, '127.0.0.1:15001')


def main():
    os.makedirs('data', exist_ok=True)
    logging.basicConfig(filename='data/local-server.log', level=logging.INFO, format='%(asctime)s %(message)s')
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    for port, service in ((15000, 'directory'), (15001, 'game')):
        server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler)
        server.service = service
        threading.Thread(target=server.serve_forever, daemon=True).start()
    logging.info('process %d listens on 127.0.0.1:15000 and 127.0.0.1:15001', os.getpid())
    threading.Event().wait()


if __name__ == '__main__':
    main()
