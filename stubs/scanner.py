#!/usr/bin/env python3
"""Stand-in for the handheld barcode-scanner terminal at the other end of Form2's COM port.

It opens a pseudo-terminal in raw mode, makes COM<PORT> in the current directory a link to its
slave side and plays the terminal's side of the protocol, then ends by itself:
  python3 stubs/scanner.py PORT send FILE     the terminal sends FILE's lines (the program's ZEMI, "Primi");
                                              FILE's first line is the count record qkqk<N>
  python3 stubs/scanner.py PORT receive FILE  the terminal appends the records the program sends
                                              ("Isprati") to FILE, a line each
"""
import os
import pty
import select
import sys
import tty

QUIET = 5  # seconds without a byte after the last record before it stops
END = b"\xc8" * 3  # three Chr(200) in a row end a transfer


def checksum(data):
    """The byte sum as a high and a low byte, a 13 sent as 14."""
    total = sum(data)
    return bytes(14 if b == 13 else b for b in (total // 256, total % 256))


class Line:
    """The pty's master side: reads CR-ended lines from the program."""

    def __init__(self, port):
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)
        link = "COM" + port
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.buffer = b""

    def write(self, data):
        os.write(self.master, data)

    def read(self, timeout):
        """One line without its CR; None when the program has closed the port or timeout seconds pass."""
        while b"\r" not in self.buffer:
            if not select.select([self.master], [], [], timeout)[0]:
                return None
            try:
                data = os.read(self.master, 4096)
            except OSError:  # no one holds the slave side any more: the program closed the port
                return None
            if self.slave is not None:
                # The program holds the port now: let go of the slave side, so that its close is seen.
                os.close(self.slave)
                self.slave = None
            self.buffer += data
        line, _, self.buffer = self.buffer.partition(b"\r")
        return line


def send(line, path):
    with open(path, "rb") as f:
        records = f.read().splitlines()
    for text in records:
        record = b"qyqy" + text
        record += checksum(record) + b"\r"
        while True:
            line.write(record)
            answer = line.read(None)
            print("sent", text, "answer", answer, flush=True)
            if answer is None:
                return
            if answer.startswith(b"ACK"):
                break
    line.write(END)
    print("sent the end marker", flush=True)
    line.read(QUIET)


def receive(line, path):
    timeout = None
    while True:
        record = line.read(timeout)
        if record is None:
            return
        text = record[:-2]
        answer = b"ACK" if len(record) >= 2 and checksum(text) == record[-2:] else b"NAK"
        print("got", text, "answer", answer, flush=True)
        line.write(answer + b"\r")
        if answer == b"ACK":
            with open(path, "ab") as f:
                f.write(text + b"\n")
        timeout = QUIET


if __name__ == "__main__":
    port, mode, path = sys.argv[1:4]
    {"send": send, "receive": receive}[mode](Line(port), path)
