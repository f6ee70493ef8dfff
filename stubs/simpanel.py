#!/usr/bin/env python3
"""Stand-in for a SIM-PANEL USB device, for machines without the hardware.

Opens a pseudo-terminal and links it as COM<n> in the working directory, where the program finds
its serial ports. It answers "ident" and "get_labels" from its settings, prints every line it is
sent (the lighting commands among them), and presses a button for each index written to the named
pipe COM<n>.press beside the link: `echo 2 > COM7.press`. Given --reply, it stands for a serial
device that is not a SIM-PANEL.
"""
import argparse
import os
import select
import signal
import sys
import tty

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("link", help="the link to make in the working directory, such as COM7")
parser.add_argument("--product", type=int, default=12)
parser.add_argument("--firmware", default="1.2.3")
parser.add_argument("--device-id", type=int, default=4660)
parser.add_argument("--caps", default="0A", help="the device's capabilities, in hex")
parser.add_argument("--labels", default="BATT,ALT,AVIONICS,FUEL PUMP,BEACON,NAV,STROBE,TAXI")
parser.add_argument("--button-caps", default="0,0,0,2,3,1,2,0",
                    help="each button's capability: 1 modes, 2 active state, 3 both")
parser.add_argument("--reply", help="the answer to ident, in place of the SIM-PANEL one")
args = parser.parse_args()

labels = args.labels.split(",")
button_caps = [int(c) for c in args.button_caps.split(",")]
states = [0] * len(labels)
ident = args.reply or f"SIM-PANEL [{args.product}] (v.{args.firmware}) ({args.device_id}) {{{args.caps}}}"

master, slave = os.openpty()
tty.setraw(slave)
press = args.link + ".press"
for path in (args.link, press):
    if os.path.lexists(path):
        os.remove(path)
os.symlink(os.ttyname(slave), args.link)
os.mkfifo(press)
presses = os.open(press, os.O_RDWR | os.O_NONBLOCK)


def stop(*_):
    os.remove(args.link)
    os.remove(press)
    sys.exit(0)


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)


def send(line):
    os.write(master, (line + "\n").encode())


def lines(fd, buffers={}):
    buffers[fd] = buffers.get(fd, b"") + os.read(fd, 1024)
    *complete, buffers[fd] = buffers[fd].split(b"\n")
    return [line.decode().strip() for line in complete]


print(f"[{args.link}] ready: {ident}", flush=True)
while True:
    ready, _, _ = select.select([master, presses], [], [])
    if master in ready:
        for line in lines(master):
            print(f"[{args.link}] {line}", flush=True)
            if line == "ident":
                send(ident)
            elif line == "get_labels":
                send(",".join(labels))
    if presses in ready:
        for index in map(int, filter(None, lines(presses))):
            states[index] ^= 1
            fields = (args.product, args.device_id & 0xFF, args.device_id >> 8, 1, index, index,
                      states[index], button_caps[index])
            send("$EVENT:" + " ".join(f"{field & 0xFF:02X}" for field in fields))
