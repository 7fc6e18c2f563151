#!/usr/bin/env python3
# Stand-in for the sing-box engine (sing-box.exe beside the client): checks `run -c FILE` and the
# config the client wrote, prints "sing-box started" and stays up until killed. It opens no tunnel.
import json
import signal
import sys

if len(sys.argv) != 4 or sys.argv[1:3] != ["run", "-c"]:
    print("FATAL usage: sing-box run -c FILE", file=sys.stderr)
    sys.exit(1)

try:
    with open(sys.argv[3], encoding="utf-8") as f:
        config = json.load(f)
except (OSError, ValueError) as error:
    print(f"FATAL read config: {error}", file=sys.stderr)
    sys.exit(1)

tun = [i for i in config.get("inbounds", []) if i.get("type") == "tun"]
socks = [o for o in config.get("outbounds", []) if o.get("type") == "socks"]
if not tun or not tun[0].get("interface_name") or not tun[0].get("auto_route"):
    print("FATAL config: no tun inbound with interface_name and auto_route", file=sys.stderr)
    sys.exit(1)
if not socks or not socks[0].get("server") or not socks[0].get("server_port") or socks[0].get("version") != "5":
    print("FATAL config: no socks v5 outbound with server and server_port", file=sys.stderr)
    sys.exit(1)

print(f"INFO inbound/tun[{tun[0].get('tag', 'tun-in')}]: started at {tun[0]['interface_name']}", flush=True)
print(f"INFO outbound/socks[{socks[0].get('tag', 'proxy')}]: {socks[0]['server']}:{socks[0]['server_port']}", flush=True)
print("INFO sing-box started (0.01s)", flush=True)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
while True:
    signal.pause()
