#!/usr/bin/env python3
# A stand-in for a Wi-Fi board on the local network (an ESP32 running a small HTTP API), which Studio
# drives through WifiBoards once the person trusted its address. It listens on 127.0.0.1 here.
#
# Start: python3 stubs/wifiboard/board.py [PORT]   (default 8090; prints "listening on 127.0.0.1:PORT")
#
#   POST /set  {"name": "led"|"motor"|"relay", "value": N}  sets that control (led and relay 0/1,
#              motor -255..255) -> {ok, name, value}; anything else -> 400 {ok:false, error}
#   GET  /get?name=led  the control's value from the board's state -> {ok, name, value}
#   GET  /               every control -> {ok, board, controls:{...}, uptime}
import json, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

LIMITS = {"led": (0, 1), "motor": (-255, 255), "relay": (0, 1)}
state = {name: 0 for name in LIMITS}
started = time.time()

class Board(BaseHTTPRequestHandler):
    def answer(self, status, doc):
        body = json.dumps(doc).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/":
            return self.answer(200, {"ok": True, "board": "wifiboard", "controls": state, "uptime": int(time.time() - started)})
        if url.path == "/get":
            name = parse_qs(url.query).get("name", [""])[0]
            if name not in state:
                return self.answer(404, {"ok": False, "error": "no control named %r" % name})
            return self.answer(200, {"ok": True, "name": name, "value": state[name]})
        self.answer(404, {"ok": False, "error": "not found"})

    def do_POST(self):
        if urlparse(self.path).path != "/set":
            return self.answer(404, {"ok": False, "error": "not found"})
        try:
            doc = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            name, value = doc.get("name"), int(doc.get("value"))
        except (ValueError, TypeError, AttributeError):
            return self.answer(400, {"ok": False, "error": "send {name, value}"})
        if name not in LIMITS or not LIMITS[name][0] <= value <= LIMITS[name][1]:
            return self.answer(400, {"ok": False, "error": "%r can't be set to %r" % (name, value)})
        state[name] = value
        print("%s = %d" % (name, value), flush=True)
        self.answer(200, {"ok": True, "name": name, "value": value})

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
server = ThreadingHTTPServer(("127.0.0.1", port), Board)
print("listening on 127.0.0.1:%d" % port, flush=True)
server.serve_forever()
