#!/usr/bin/env python3
# Stand-in for the TFT touch board (its Xmega and W25Q flash), a device that is not rebuilt here.
# board.py PORT CAPTURE: opens a pseudo-terminal, makes PORT a link to it, appends every byte it
# receives to CAPTURE and answers each 64 bytes received with those same 64 bytes, the second half
# 100 ms after the first, as a board that is slow to reply does.
import os, sys, threading, tty

port, capture = sys.argv[1], sys.argv[2]
master, slave = os.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), port)
pending = b""
with open(capture, "ab", buffering=0) as out:
    while True:
        data = os.read(master, 4096)
        out.write(data)
        pending += data
        while len(pending) >= 64:
            os.write(master, pending[:32])
            threading.Timer(0.1, os.write, (master, pending[32:64])).start()
            pending = pending[64:]
