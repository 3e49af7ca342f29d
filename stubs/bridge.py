#!/usr/bin/env python3
"""Stand-in for the UART-to-I2C bridge with the converter's MCU and EEPROM behind it.

We have no such device here. This opens a pseudo-terminal, links its far end to a serial port
name (default /dev/ttyUSB0) and answers the bridge's write-and-read frames:
  0x10, length (5 + tx count), 0xC1, slave, tx count, rx count high, rx count low, tx bytes, checksum
where the checksum is the byte sum of the frame before it. The answer is status 0x00 and the rx
bytes, or 0x01 alone for a bad frame, an unknown command or an absent slave.
The MCU answers a read at [0, 32] with five words (Vin, Iin, Vout, Iout, Temp; low byte first)
read from the bench file at every request. The EEPROM is a 4096-byte image, zero but for the
"address value" lines of the EEPROM file, each a little-endian float; a read at [hi, lo]
returns rx bytes from there.
"""
import argparse, os, select, signal, struct, sys, tty

CMD_WRITE_READ = 0xC1


def data_lines(path):
    with open(path) as f:
        return [line for line in f if not line.startswith('#')]


def load_eeprom(path):
    image = bytearray(4096)
    if path:
        for line in data_lines(path):
            parts = line.split()
            if len(parts) == 2:
                address = int(parts[0], 0)
                image[address:address + 4] = struct.pack('<f', float(parts[1]))
    return image


def mcu_read(args, tx, rx):
    if list(tx) != [0, 32]:
        return None
    words = [int(w) for w in ''.join(data_lines(args.bench)).split()[:5]]
    data = b''.join(struct.pack('<H', w & 0xFFFF) for w in words)
    return (data + bytes(rx))[:rx]


def eeprom_read(args, tx, rx):
    if len(tx) != 2:
        return None
    address = (tx[0] << 8) | tx[1]
    image = load_eeprom(args.eeprom)
    return bytes(image[address:address + rx]).ljust(rx, b'\0')


def answer(args, frame):
    """frame: the whole frame, header to checksum. Returns the reply bytes."""
    if sum(frame[:-1]) & 0xFF != frame[-1] or frame[2] != CMD_WRITE_READ:
        return b'\x01'
    slave, txn, rx = frame[3], frame[4], (frame[5] << 8) | frame[6]
    tx = frame[7:7 + txn]
    if len(tx) != txn or frame[1] != 5 + txn:
        return b'\x01'
    if slave == args.mcu:
        data = mcu_read(args, tx, rx)
    elif slave == args.eep:
        data = eeprom_read(args, tx, rx)
    else:
        data = None
    return b'\x01' if data is None else b'\x00' + data


def serve(args, master):
    buf = bytearray()
    while True:
        select.select([master], [], [])
        buf += os.read(master, 256)
        while buf:
            if buf[0] != 0x10:
                del buf[0]
                continue
            if len(buf) < 2 or len(buf) < buf[1] + 3:
                break
            size = buf[1] + 3
            frame = bytes(buf[:size])
            del buf[:size]
            os.write(master, answer(args, frame))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', default='/dev/ttyUSB0')
    parser.add_argument('--mcu', type=int, default=194)
    parser.add_argument('--eep', type=int, default=172)
    parser.add_argument('--bench', required=True, help='five integers: Vin Iin Vout Iout Temp raw words')
    parser.add_argument('--eeprom', help='lines "address value", each a float stored at that address')
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)

    def stop(*_):
        if os.path.islink(args.port):
            os.remove(args.port)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print('bridge stand-in on', args.port, flush=True)
    try:
        serve(args, master)
    finally:
        stop()


if __name__ == '__main__':
    main()
