#!/usr/bin/env python3
"""Part of the MSMQ stand-in (stubs/Messaging): sends one product log from the shell into a folder queue.

usage: send_log.py QUEUE LABEL [--host-order] ELEMENT...
  QUEUE    e.g. CALLEDOR_log15Queue (a folder under $CALLEDOR_MSMQ_ROOT, default src/bin/Debug/MSMQ)
  LABEL    msgID,major,minor of LogMeta.5.5.xml, e.g. 2001,1,0
  ELEMENT  ID:TYPE=VALUE with TYPE i16 i32 i64 u16 u32 s (string) x (hex bytes),
           or ID:[ELEMENT,...|ELEMENT,...] for an array of groups, or ID:{ELEMENT,...} for a group
example: send_log.py CALLEDOR_event15Queue 2001,1,0 301:s=EICAR 302:s=pc-1 '310:[311:s=/tmp/a|311:s=/tmp/b]'
"""
import os, re, struct, sys, time

FORMATS = {"i16": (1, "h"), "i32": (2, "i"), "i64": (3, "q"), "u16": (4, "H"), "u32": (5, "I")}


def split(text, sep):
    parts, depth, start = [], 0, 0
    for i, c in enumerate(text):
        depth += c in "[{" and 1 or c in "]}" and -1 or 0
        if c == sep and depth == 0:
            parts.append(text[start:i]); start = i + 1
    return parts + [text[start:]] if text else parts


def element(spec, order):
    ident, rest = spec.split(":", 1)
    if rest.startswith("["):
        value = b"".join(element(ident + ":{" + g + "}", order) for g in split(rest[1:-1], "|"))
        kind = 10
    elif rest.startswith("{"):
        value, kind = b"".join(element(e, order) for e in split(rest[1:-1], ",")), 9
    else:
        typ, text = rest.split("=", 1)
        if typ == "s":
            kind, value = 7, text.encode()
        elif typ == "x":
            kind, value = 8, bytes.fromhex(text)
        else:
            kind, fmt = FORMATS[typ]
            value = struct.pack(order + fmt, int(text))
    return struct.pack(order + "iBi", int(ident), kind, len(value)) + value


def main(args):
    order = ">"
    if "--host-order" in args:
        args.remove("--host-order"); order = "<"
    queue, label, elements = args[0], args[1], args[2:]
    root = os.environ.get("CALLEDOR_MSMQ_ROOT") or os.path.join(os.path.dirname(__file__), "..", "..", "src", "bin", "Debug", "MSMQ")
    folder = os.path.join(root, queue.lower())
    body = b"".join(element(e, order) for e in elements)
    name = "%019d-%010d-%d" % (time.time_ns() // 100 + 621355968000000000, 0, os.getpid())
    label_bytes = label.encode()
    with open(os.path.join(folder, name + ".tmp"), "wb") as f:
        f.write(struct.pack("<i", len(label_bytes)) + label_bytes + body)
    os.rename(os.path.join(folder, name + ".tmp"), os.path.join(folder, name + ".msg"))
    print("sent %s (%d bytes) to %s" % (label, len(body), folder))


if __name__ == "__main__":
    main(sys.argv[1:])
