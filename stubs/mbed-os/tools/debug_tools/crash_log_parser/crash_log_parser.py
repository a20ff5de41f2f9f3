#!/usr/bin/env python3
"""Stand-in for mbed-os's crash log parser: resolves a fault dump's PC and LR to the functions
that hold them, using the function symbols that arm-none-eabi-nm lists from the .elf.
Usage: crash_log_parser.py <crash dump> <elf file> <map file>"""
import re
import subprocess
import sys


def functions(elf):
    """(start, end, name) of each sized code symbol in the .elf."""
    listing = subprocess.run(['arm-none-eabi-nm', '-S', '--defined-only', elf],
                             capture_output=True, text=True, check=True).stdout
    for fields in (line.split() for line in listing.splitlines()):
        if len(fields) == 4 and fields[2] in 'Tt':
            start = int(fields[0], 16)
            yield start, start + int(fields[1], 16), fields[3]


def function_at(symbols, address):
    address &= ~1  # the Thumb bit
    return next((name for start, end, name in symbols if start <= address < end), '<unknown>')


def main(dump_file, elf_file, map_file):
    with open(dump_file) as dump:
        text = dump.read()
    _, header, fault = text.partition('++ MbedOS Fault Handler ++')
    if not header:
        sys.exit('Error: no MbedOS Fault Handler section in ' + dump_file)
    registers = dict(re.findall(r'^\s*(\w+)\s*:\s*([0-9A-Fa-f]{8})\s*$', fault, re.M))
    symbols = list(functions(elf_file))
    pc, lr = int(registers['PC'], 16), int(registers['LR'], 16)
    print('Crash Info:')
    print('\tCrash location = %s [0x%08X] (based on PC value)' % (function_at(symbols, pc), pc))
    print('\tCaller location = %s [0x%08X] (based on LR value)' % (function_at(symbols, lr), lr))
    print('\tStack Pointer at the time of crash = [%s]' % registers['SP'])


if __name__ == '__main__':
    main(*sys.argv[1:])
