"""Plain stand-in for the paid Fieldbench AI gateway, for local runs and tests only.

It is not the real service: replies are computed by simple rules from what is sent.
Usage: python3 stubs/AiGateway/gateway.py PORT   (binds 127.0.0.1 only; PORT 0 picks a free one)
Each run allows 5 explanations and 5 extractions; after that it answers 429 {"error":"quota"}.
It accepts no subscription key and ignores any key header.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

MODEL = "stand-in-gateway"
TRIAL = {"/v1/explain": 5, "/v1/extract": 5}

EXCEPTIONS = {
    1: "Illegal function", 2: "Illegal data address", 3: "Illegal data value",
    4: "Server device failure", 5: "Acknowledge", 6: "Server device busy",
    8: "Memory parity error", 10: "Gateway path unavailable", 11: "Gateway target failed to respond",
}
TYPES = {"U16": "U16", "UINT16": "U16", "I16": "I16", "INT16": "I16", "U32": "U32", "UINT32": "U32",
         "I32": "I32", "INT32": "I32", "F32": "F32", "FLOAT": "F32", "BOOL": "BOOL", "COIL": "BOOL"}
ORDERS = {"ABCD", "CDAB", "BADC", "DCBA"}
UNITS = {"°C", "C", "bar", "V", "A", "kW", "kWh", "Hz", "%", "rpm", "Pa", "kPa", "mA", "s"}
ACCESS = {"R": "R", "RO": "R", "R/W": "R/W", "RW": "R/W"}


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def parse_hex(text):
    digits = re.sub(r"[^0-9A-Fa-f]", "", text or "")
    return bytes.fromhex(digits[: len(digits) // 2 * 2])


def pdu_of(data):
    """Returns (unit, pdu, rtu) for an MBAP (TCP) or RTU-looking frame, else None."""
    if len(data) >= 4 and crc16(data[:-2]) == int.from_bytes(data[-2:], "little"):
        return data[0], data[1:-2], True
    if len(data) >= 8 and data[2:4] == b"\0\0" and int.from_bytes(data[4:6], "big") == len(data) - 6:
        return data[6], data[7:], False
    if len(data) >= 4 and data[0] <= 247:
        return data[0], data[1:-2], True
    return None


def explain(req):
    frames = req.get("frames") or []
    question = (req.get("question") or "").strip()
    counts, notes, statuses, units = {}, [], {}, []
    crc_errors = exc02 = 0
    total_bytes = 0
    for f in frames:
        status = f.get("status") or "ok"
        statuses[status] = statuses.get(status, 0) + 1
        data = parse_hex(f.get("hex"))
        total_bytes += len(data)
        framed = pdu_of(data)
        cause = None
        if framed:
            unit, pdu, rtu = framed
            units.append(unit)
            notes.append({"field": "unit", "text": str(unit)})
            if pdu:
                notes.append({"field": "function", "text": "0x%02X" % pdu[0]})
            if rtu and status == "error" and crc16(data[:-2]) != int.from_bytes(data[-2:], "little"):
                cause = ("CRC", "CRC mismatch")
                crc_errors += 1
            elif len(pdu) >= 2 and pdu[0] >= 0x80:
                code = pdu[1]
                name = EXCEPTIONS.get(code, "Unknown exception")
                notes.append({"field": "exception", "text": "0x%02X %s" % (code, name)})
                cause = ("EXC", "Exception %02X: %s" % (code, name))
                exc02 += code == 2
        if cause is None and status == "error":
            cause = ("CRC", "CRC mismatch") if "crc" in (f.get("summary") or "").lower() else ("MALFORMED", "Malformed frame")
            crc_errors += cause[0] == "CRC"
        if cause:
            counts[cause] = counts.get(cause, 0) + 1
    n = len(frames)
    causes = [{"code": c, "label": l, "valueText": "%d of %d frames" % (k, n), "fraction": round(k / n, 3)}
              for (c, l), k in sorted(counts.items(), key=lambda kv: -kv[1])]
    unit_text = ", ".join(str(u) for u in sorted(set(units))) or "none seen"
    checks = []
    if crc_errors:
        checks.append({"code": "LINE", "label": "Check the line's baud rate and parity", "valueText": "CRC errors: %d" % crc_errors})
    if exc02:
        checks.append({"code": "MAP", "label": "Check the register map", "valueText": "exception 02 replies: %d" % exc02})
    if not checks:
        checks.append({"code": "WIRING", "label": "Check wiring and unit id", "valueText": "unit id " + unit_text})
    seen = ", ".join("%s %d" % kv for kv in sorted(statuses.items())) or "none"
    summary = "Received %d frame(s), %d byte(s); statuses: %s." % (n, total_bytes, seen)
    if causes:
        summary += " Most frequent finding: %s." % causes[0]["label"]
    if question:
        summary += ' Question: "%s"' % question
    return {"model": MODEL, "summary": summary, "causes": causes, "checks": checks, "notes": notes}


def extract(req):
    points, base = [], 0
    for line in (req.get("text") or "").splitlines():
        tokens = [t for t in re.split(r"[\s,;|]+", line.strip()) if t]
        address = None
        typ, order, scale, unit, access, name = "U16", "", 1.0, "", "", []
        i = 0
        while i < len(tokens):
            t, up = tokens[i], tokens[i].upper()
            m = re.fullmatch(r"[x×*]([0-9]*\.?[0-9]+)", t, re.I) or re.fullmatch(r"scale[:=]([0-9]*\.?[0-9]+)", t, re.I)
            if m:
                scale = float(m.group(1))
            elif up == "SCALE" and i + 1 < len(tokens) and re.fullmatch(r"[0-9]*\.?[0-9]+", tokens[i + 1]):
                i += 1
                scale = float(tokens[i])
            elif address is None and re.fullmatch(r"\d{1,6}", t):
                address = t
            elif up in TYPES:
                typ = TYPES[up]
            elif up in ORDERS:
                order = up
            elif t in UNITS:
                unit = t
            elif up in ACCESS:
                access = ACCESS[up]
            else:
                name.append(t)
            i += 1
        if address is None:
            continue
        if len(address) >= 5 and int(address) >= 10001:
            base = 1
        wide = typ in ("U32", "I32", "F32")
        order = (order or "ABCD") if wide else ""
        if not access:
            access = "R" if len(address) >= 5 and address[-5] in "13" else "R/W"
        points.append({"address": address, "name": " ".join(name) or "Point " + address, "type": typ,
                       "order": order, "scale": scale, "unit": unit, "access": access})
    return {"model": MODEL, "suggestedBase": base, "points": points}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path not in TRIAL:
            return self.reply(404, {"error": "not found"})
        if TRIAL[self.path] <= 0:
            return self.reply(429, {"error": "quota"})
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
            if not isinstance(req, dict):
                raise ValueError
            result = (explain if self.path == "/v1/explain" else extract)(req)
        except (ValueError, TypeError, AttributeError):
            return self.reply(400, {"error": "bad request"})
        TRIAL[self.path] -= 1
        result["trialLeft"] = TRIAL[self.path]
        self.reply(200, result)

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) != 2 or not sys.argv[1].isdigit():
        sys.exit("usage: python3 gateway.py PORT")
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"stand-in AI gateway on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
