#!/usr/bin/env python3
# Stands in for the KP307 receipt printer on the LAN, run in kp307-lan on its own interface (argv[1]):
# answers the SDK's discovery probe (UDP 9100, "CP_DISCOVER" -> "name\tMAC\tIP"), takes raw jobs on
# TCP 9100, reads what the PC appends to its USB file, logs every byte it gets to printer/log.bin and
# acts on the network-config commands (1D 28 57 pL pH fn data): the Wi-Fi to join, a fixed IP or DHCP.
# What it remembers is printer/state.json (read by the netsh stand-in): on, mac, ssid and password of
# its setup Wi-Fi, ip, wifi (the network it was told to join), network (its saved IP settings).
import ipaddress, json, os, select, signal, socket, subprocess, sys

dev, dhcp_addr = sys.argv[1], sys.argv[2]  # e.g. prn0 192.168.77.20/24 (the router's lease for it)
here = os.path.join(os.environ["KP307_STATE"], "printer")
usb = os.path.join(os.environ["KP307_STATE"], "usb", "KP307-USB001")
try:
    with open(os.path.join(here, "state.json")) as f:
        state = json.load(f)
except (OSError, ValueError):
    state = {}


def save(**changes):
    state.update(changes)
    with open(os.path.join(here, "state.json.new"), "w") as f:
        json.dump(state, f)
    os.replace(os.path.join(here, "state.json.new"), os.path.join(here, "state.json"))


def address():
    out = subprocess.run(["ip", "-4", "-o", "addr", "show", "dev", dev], capture_output=True, text=True).stdout.split()
    return out[out.index("inet") + 1].split("/")[0] if "inet" in out else ""


def move(addr):  # as stubs/world set up .20: no prefix route, the address's own routing table 20
    new = addr.split("/")[0]
    while subprocess.run(["ip", "rule", "del", "lookup", "20"], stderr=subprocess.DEVNULL).returncode == 0:
        pass
    for args in (["addr", "flush", "dev", dev], ["addr", "add", addr, "dev", dev, "noprefixroute"],
                 ["rule", "add", "from", new, "lookup", "20"],
                 ["route", "replace", str(ipaddress.ip_interface(addr).network), "dev", dev, "src", new, "table", "20"]):
        subprocess.run(["ip"] + args)
    save(ip=address())


def fixed(net):
    return net["ip"] + "/" + str(ipaddress.ip_network("0.0.0.0/" + net["mask"]).prefixlen)


def command(fn, data):
    ip4 = lambda i: ".".join(str(b) for b in data[i:i + 4])
    if fn == 0x30:
        ssid, password = (data.split(b"\0") + [b""])[:2]
        save(wifi={"ssid": ssid.decode(), "password": password.decode()})
    elif fn == 0x31 and len(data) >= 21:
        net = {"dhcp": False, "ip": ip4(1), "mask": ip4(5), "gateway": ip4(9), "dns1": ip4(13), "dns2": ip4(17)}
        if data[0] & 1:
            save(network=net)
        if data[0] & 2:
            move(fixed(net))
    elif fn == 0x32 and data:
        if data[0] & 1:
            save(network={"dhcp": True})
        if data[0] & 2:
            move(dhcp_addr)


pending = {}


def received(key, data):
    with open(os.path.join(here, "log.bin"), "ab") as f:
        f.write(data)
    b = pending.get(key, b"") + data
    while True:
        i = b.find(b"\x1d\x28\x57")
        end = i + 5 + max(1, b[i + 3] + 256 * b[i + 4]) if 0 <= i <= len(b) - 5 else len(b) + 1
        if end > len(b):
            break
        command(b[i + 5], b[i + 6:end])
        b = b[end:]
    pending[key] = b[i:] if i >= 0 else b[-2:]


def power_off(*_):
    save(on=False)
    sys.exit(0)


udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
tcp = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
for s in (udp, tcp):
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_BINDTODEVICE, dev.encode())
    s.bind(("0.0.0.0", 9100))
tcp.listen()
signal.signal(signal.SIGTERM, power_off)
# Booting: the saved IP settings (DHCP unless a fixed IP was kept), then it is on.
net = state.get("network") or {"dhcp": True}
move(dhcp_addr if net["dhcp"] else fixed(net))
mac = open(f"/sys/class/net/{dev}/address").read().strip().upper()
save(on=True, mac=mac, ssid="KP307_" + mac.replace(":", "")[-6:], password="88888888")
clients = []
seen = (os.stat(usb).st_ino, os.stat(usb).st_size) if os.path.exists(usb) else (0, 0)
while True:
    for s in select.select([udp, tcp] + clients, [], [], 0.2)[0]:
        if s is udp:
            msg, peer = udp.recvfrom(512)
            if msg == b"CP_DISCOVER":
                udp.sendto(f"KP307\t{mac}\t{address()}".encode(), peer)
        elif s is tcp:
            clients.append(tcp.accept()[0])
        else:
            try:
                data = s.recv(65536)
            except OSError:
                data = b""
            if data:
                received(s, data)
            else:
                clients.remove(s)
                pending.pop(s, None)
                s.close()
    # The USB cable: new bytes appended to its file (a new file, after the cable was out, starts over).
    if os.path.exists(usb):
        st = os.stat(usb)
        offset = seen[1] if st.st_ino == seen[0] and st.st_size >= seen[1] else 0
        if st.st_size > offset:
            with open(usb, "rb") as f:
                f.seek(offset)
                data = f.read()
            received("usb", data)
            offset += len(data)
        seen = (st.st_ino, offset)
    else:
        seen = (0, 0)
