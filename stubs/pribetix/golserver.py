#!/usr/bin/env python3
# Stand-in for the TCP server that PribeTix bridges a reader to (the real server is outside this code
# base). It listens on 127.0.0.1:PORT, greets each client with a line ending "CONNECT R1Server", then
# sends the frames given on the command line (hex, e.g. 5A02...) one by one and prints every reply.
# Usage: golserver.py PORT [HEXFRAME ...]; a frame "close" closes the connection.
import socket, sys

port = int(sys.argv[1])
server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(("127.0.0.1", port))
server.listen(1)
conn, _ = server.accept()
conn.sendall(b"GolComm CONNECT R1Server\r\n")
conn.settimeout(5)
for frame in sys.argv[2:]:
    if frame == "close":
        break
    conn.sendall(bytes.fromhex(frame))
    try:
        print("reply:", conn.recv(1024).hex(), flush=True)
    except socket.timeout:
        print("reply: none", flush=True)
conn.close()
