#!/usr/bin/env python3
"""Stand-in for the JTAG programmer, a device these machines lack.

    python3 stubs/programmer.py /dev/ttyUSB0 [--password PW] [--blank-line]

makes a pseudo-terminal in raw mode, links its device at the given path and serves the
programmer's console there until stopped. On standard output it reports each line once it has
answered it, each file stored (partition, name, length, SHA-256) and the recorded sequence.
"""
import argparse
import hashlib
import os
import pty
import select
import signal
import sys
import time
import tty

PROMPT = b"[NO MEDIA]>"
LOCKED = 'Programmer locked. Enter "unlock [password]" before entering commands.'
RECORDABLE = ("vpump", "vjtag", "vddl", "delay", "scan", "irlen", "device", "program")
SOH, EOT, ACK, NAK = 0x01, 0x04, 0x06, 0x15


def report(text):
    print(text, flush=True)


def crc16(data):
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


class Programmer:
    def __init__(self, fd, password, blank_line):
        self.fd = fd
        self.password = password
        self.blank_line = blank_line
        self.locked = password is not None
        self.partitions = []
        self.recording = None
        self.pending = b""

    def send(self, data):
        os.write(self.fd, data)

    def read(self, count, timeout):
        """Up to count bytes, waiting at most timeout seconds for the first of them."""
        if not self.pending and select.select([self.fd], [], [], timeout)[0]:
            self.pending = os.read(self.fd, 4096)
        data, self.pending = self.pending[:count], self.pending[count:]
        return data

    def read_exactly(self, count, timeout):
        data = b""
        while len(data) < count:
            more = self.read(count - len(data), timeout)
            if not more:
                break
            data += more
        return data

    def serve(self):
        line = ""
        while True:
            char = self.read(1, None)
            if char in (b"\b", b"\x7f"):
                if line:
                    line = line[:-1]
                    self.send(b"\b \b")
            elif char == b"\r":
                self.send(b"\r\n")
                replies = self.answer(line.strip()) or ([""] if self.blank_line else [])
                self.send(b"".join(reply.encode() + b"\r\n" for reply in replies) + PROMPT)
                report("received: " + line.strip())
                line = ""
            elif char and char != b"\n":
                line += char.decode("latin-1")
                self.send(char)

    def answer(self, line):
        words = line.split()
        if not words:
            return []
        if self.locked and words[0] not in ("unlock", "reformat"):
            return [LOCKED]
        if line.startswith(";"):
            return []
        if words[0] == "unlock" and len(words) == 2:
            if self.password is not None and words[1] != self.password:
                return ["Invalid Password"]
            self.locked = False
            return ["Programmer Unlocked!"]
        if words[0] == "lock" and len(words) == 2:
            self.password, self.locked = words[1], True
            return ["Password Stored Successfully!"]
        if line == "reformat":
            time.sleep(2)
            self.partitions, self.password, self.locked = [], None, False
            return ["The Programmer has been reformatted and is now unlocked."]
        if words[0] == "repartition" and len(words) == 2 and words[1].isdigit():
            self.partitions = [None] * int(words[1])
            return ["Repartitioning Flash... Flash Operation Successful!"]
        if words[0] == "xmodem" and len(words) == 3:
            if not words[1].isdigit() or int(words[1]) >= len(self.partitions):
                return ["Error: partition " + words[1] + " does not exist"]
            return [self.receive(int(words[1]), words[2])]
        if line == "record start":
            self.recording = []
            return ["Recording commands."]
        if line == "record stop":
            report("recorded: " + " | ".join(self.recording or []))
            self.recording = None
            return ["Stopped Recording commands."]
        if words[0] in RECORDABLE and (words[0] != "program" or words[1:2] == ["using"]):
            if self.recording is not None:
                self.recording.append(" ".join(words))
            return []
        return ["Error: unknown command '" + words[0] + "'"]

    def receive(self, partition, name):
        """XModem-CRC receiver: once ready it drops what came before and asks with 'C', once a second
        until the first block, then ACKs or NAKs each; the ACK of the EOT comes with its reply."""
        data, expected, errors = b"", 1, 0
        time.sleep(0.5)
        while select.select([self.fd], [], [], 0)[0]:
            os.read(self.fd, 4096)
        self.pending = b""
        self.send(b"C")
        while errors < 10:
            start = self.read(1, 1)
            if not start:
                if expected == 1:
                    self.send(b"C")
                else:
                    errors += 1
                continue
            if start[0] == EOT:
                break
            if start[0] != SOH:
                continue
            block = self.read_exactly(132, 1)
            if (len(block) == 132 and block[0] == expected % 256 and block[1] == 255 - block[0]
                    and crc16(block[2:130]) == block[130] << 8 | block[131]):
                data += block[2:130]
                expected += 1
                self.send(bytes([ACK]))
            else:
                errors += 1
                self.send(bytes([NAK]))
        else:
            return "File Transfer Failed"
        self.partitions[partition] = (name, data)
        report("stored: partition %d %s %d bytes sha256 %s" % (partition, name, len(data), hashlib.sha256(data).hexdigest()))
        return chr(ACK) + "File Transfer Successful"


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("path", help="where to link the port, e.g. /dev/ttyUSB0")
    parser.add_argument("--password", help="start locked with this password")
    parser.add_argument("--blank-line", action="store_true", help="answer a line that has no reply with a blank line")
    args = parser.parse_args()
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        report("serving on " + args.path)
        Programmer(master, args.password, args.blank_line).serve()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(args.path)


if __name__ == "__main__":
    main()
