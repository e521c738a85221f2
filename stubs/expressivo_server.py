#!/usr/bin/env python3
"""Stand-in for the Expressivo speech server, which can't be had here.
Listens on 127.0.0.1 at the port given as its one argument (17024 when none), takes connections
one after another and prints every command line it receives, decoded from code page 1250."""
import socket
import sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 17024
server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(("127.0.0.1", port))
server.listen(1)
while True:
    connection, _ = server.accept()
    with connection, connection.makefile("rb") as lines:
        for line in lines:
            print(line.decode("cp1250").rstrip("\r\n"), flush=True)
