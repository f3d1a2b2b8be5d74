# Stand-in for esptool with an ESP32 board on the port; see __init__.py.
import argparse
import hashlib
import os
import sys
import time

VERSION = "4.8.1"
FLASH_SIZE = 4 * 1024 * 1024
BLOCK = 0x4000


def fatal(message):
    print("\nA fatal error occurred: " + message)
    sys.exit(2)


def parse_args(argv):
    parser = argparse.ArgumentParser(prog="esptool")
    parser.add_argument("--chip", default="auto")
    parser.add_argument("--port", "-p")
    parser.add_argument("--baud", "-b", type=int, default=115200)
    commands = parser.add_subparsers(dest="command", required=True)
    commands.add_parser("version")
    write = commands.add_parser("write_flash")
    write.add_argument("addr_filename", nargs="+")
    return parser.parse_args(argv)


def pairs(values):
    if len(values) % 2:
        fatal("Values to write_flash must be offset and file pairs.")
    result = []
    for offset, name in zip(values[0::2], values[1::2]):
        try:
            address = int(offset, 0)
        except ValueError:
            fatal("Address \"%s\" must be a number." % offset)
        if not os.path.isfile(name):
            fatal("No such file: %s" % name)
        with open(name, "rb") as image:
            result.append((address, name, image.read()))
    return result


def write_flash(args):
    images = pairs(args.addr_filename)
    print("esptool.py v%s" % VERSION)
    print("Serial port %s" % args.port)
    try:
        port = os.open(args.port or "", os.O_RDWR | os.O_NOCTTY)
    except OSError:
        fatal("Could not open %s, the port doesn't exist" % args.port)
    try:
        print("Connecting....")
        print("Chip is ESP32")
        print("Changed baud rate to %d" % args.baud)

        flash_path = args.port + ".flash"
        if not os.path.exists(flash_path):
            with open(flash_path, "wb") as flash:
                flash.write(b"\xff" * FLASH_SIZE)

        with open(flash_path, "r+b") as flash:
            for address, name, data in images:
                if address + len(data) > FLASH_SIZE:
                    fatal("File %s (length %d) at offset %d will not fit in %d bytes of flash."
                          % (name, len(data), address, FLASH_SIZE))
                end = address + max(len(data), 1) - 1
                print("Flash will be erased from 0x%08x to 0x%08x..." % (address, end | 0xfff))
                started = time.time()
                for start in range(0, len(data), BLOCK) or [0]:
                    chunk = data[start:start + BLOCK]
                    flash.seek(address + start)
                    flash.write(chunk)
                    percent = (start + len(chunk)) * 100 // len(data) if data else 100
                    print("Writing at 0x%08x... (%d %%)" % (address + start, percent))
                flash.flush()
                print("Wrote %d bytes at 0x%08x in %.1f seconds..." % (len(data), address, time.time() - started))
                flash.seek(address)
                if hashlib.md5(flash.read(len(data))).digest() != hashlib.md5(data).digest():
                    fatal("MD5 of file does not match data in flash!")
                print("Hash of data verified.")
        print("\nLeaving...")
        print("Hard resetting via RTS pin...")
    finally:
        os.close(port)


def main(argv):
    args = parse_args(argv)
    if args.command == "version":
        print(VERSION)
    else:
        write_flash(args)


main(sys.argv[1:])
