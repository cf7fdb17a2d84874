#!/usr/bin/env python3
# Stand-in for the bootloader device that SerialBootHost flashes; the real one is a microcontroller
# on a serial port. It serves on a pseudo-terminal, prints the port's path on its first line, then
# one line for each frame it takes.
# python3 stubs/bootloader.py              serve until the program sends "run"
# python3 stubs/bootloader.py CMD ARG...   run CMD (as root) where the port is /dev/ttyS0, so that
#                                          Search finds it; exit with CMD's status
import os
import pty
import subprocess
import sys
import threading
import tty

STX = 0x0F
ETX = 0x04


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def read(fd, n):
    buf = b""
    while len(buf) < n:
        buf += os.read(fd, n - len(buf))
    return buf


def serve(fd):
    # A frame: STX, command, address low, middle, high, reserved, count, then count data bytes and
    # the CRC (low byte first) when count is not 0, then ETX.
    while True:
        if read(fd, 1)[0] != STX:
            continue
        command, low, middle, high, _, count = read(fd, 6)
        body = read(fd, count + 2) if count else b""
        read(fd, 1)
        address = low | middle << 8 | high << 16
        data = body[:count]
        if command == 0x00:
            os.write(fd, bytes([STX, 0, 0, 0, 0, ETX]))
        elif command == 0x08:
            print("run", flush=True)
            return
        elif command in (0x02, 0x05):
            if count == 0:
                print("end", flush=True)
            elif crc16(data) != body[count] | body[count + 1] << 8:
                print(f"crc error at 0x{address:06X}", flush=True)
                continue
            else:
                name, width = ("flash", 6) if command == 0x02 else ("eeprom", 4)
                print(f"{name} 0x{address:0{width}X}: {data.hex(' ').upper()}", flush=True)
            os.write(fd, bytes([ETX]))


def main():
    master, slave = pty.openpty()
    tty.setraw(slave)
    port = os.ttyname(slave)
    print(port, flush=True)
    if len(sys.argv) < 2:
        serve(master)
        return 0
    threading.Thread(target=serve, args=(master,), daemon=True).start()
    script = ('mount --bind "$0" /dev/ttyS0 && mount -t tmpfs tty /sys/class/tty'
              ' && mkdir -p /sys/class/tty/ttyS0/device/of_node && exec "$@"')
    return subprocess.call(["unshare", "-m", "sh", "-c", script, port] + sys.argv[1:])


if __name__ == "__main__":
    sys.exit(main())
