#!/usr/bin/env python3
# Stand-in for the TCP server that PribeTix bridges a reader to (the real server is outside this code
# base). It listens on 127.0.0.1:PORT, greets the client with a line ending "CONNECT R1Server", waits
# 0.5 s (PribeTix reads the greeting through a buffering reader), then sends the frames given on the
# command line (hex) one by one and prints every reply. A frame written "+HEX" gets the inverted 1-Wire
# CRC8 of its bytes appended, e.g. "+5A020700000108" (Guardus frame: reply size 7, timeout 0, data 08)
# or "+5A04" (Dli stop). A frame "close" closes the connection.
# Usage: golserver.py PORT [FRAME ...]
import socket, sys, time


def crc8(data):
    crc = 0
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if crc & 1 else crc >> 1
    return ~crc & 0xFF


port = int(sys.argv[1])
server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(("127.0.0.1", port))
server.listen(1)
conn, _ = server.accept()
conn.sendall(b"GolComm CONNECT R1Server\r\n")
conn.settimeout(5)
time.sleep(0.5)
for frame in sys.argv[2:]:
    if frame == "close":
        break
    data = bytes.fromhex(frame.lstrip("+"))
    if frame.startswith("+"):
        data += bytes([crc8(data)])
    conn.sendall(data)
    try:
        print("reply:", conn.recv(1024).hex(), flush=True)
    except socket.timeout:
        print("reply: none", flush=True)
conn.close()
