#!/usr/bin/env python3
"""Stand-in for the L2 Jalrenex update server and the game's login and game servers, for trying the launcher here.

It builds a small sample client in a folder (the first argument, else a new temporary one): client/ with
system/ and system_ru/ (L2.exe built from stubs/L2.cs with mcs, l2.ini), system/option.ini and
SysTextures/L2Font-ru.utx, then manifest.json from client/, news.json with an image, and online.txt.
It serves the folder over HTTP on 127.0.0.1:8765 and listens on 127.0.0.1:2106 (login) and :7777 (game),
writing into online.txt the number of connections open on the game port. Stop it with Ctrl+C."""
import hashlib, http.server, json, os, socket, struct, subprocess, sys, tempfile, threading, zlib
from functools import partial

HTTP, LOGIN, GAME = 8765, 2106, 7777
root = os.path.abspath(sys.argv[1]) if len(sys.argv) > 1 else tempfile.mkdtemp(prefix="l2server-")
client = os.path.join(root, "client")


def write(rel, data):
    path = os.path.join(root, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "wb") as f:
        f.write(data)
    os.replace(path + ".tmp", path)   # readers never see a half-written file


def png(w, h):
    rows = b"".join(b"\0" + b"".join(bytes((40 + 180 * x // w, 60 + 120 * y // h, 150)) for x in range(w)) for y in range(h))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


for sysdir in ("system", "system_ru"):
    write("client/%s/l2.ini" % sysdir, b"[Engine]\r\nLanguage=%s\r\n" % (b"rus" if sysdir == "system_ru" else b"int"))
    subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(client, sysdir, "L2.exe"),
                    os.path.join(os.path.dirname(os.path.abspath(__file__)), "L2.cs")], check=True)
write("client/system/option.ini", b"[Video]\r\nGamePlayViewportX=1024\r\n")
write("client/SysTextures/L2Font-ru.utx", b"\0" * 4096)

files = []
for folder, _, names in os.walk(client):
    for name in sorted(names):
        data = open(os.path.join(folder, name), "rb").read()
        rel = os.path.relpath(os.path.join(folder, name), client).replace(os.sep, "/")
        files.append({"path": rel, "size": len(data), "md5": hashlib.md5(data).hexdigest()})
write("manifest.json", json.dumps({"keep": ["system/option.ini"], "files": files}, indent=1).encode())

write("img/news.png", png(520, 110))
write("news.json", json.dumps([
    {"date": "Dec 09 18:30", "category": "update", "title": "Winter update is live", "titleRu": "Зимнее обновление установлено",
     "text": "New zones and a holiday event. The launcher downloads the changed files for you.",
     "textRu": "Новые зоны и праздничное событие. Лаунчер сам загрузит изменённые файлы.",
     "image": "http://127.0.0.1:%d/img/news.png" % HTTP, "url": "http://127.0.0.1:%d/#winter" % HTTP},
    {"date": "Dec 05 12:00", "category": "event", "title": "Festival of Lights", "titleRu": "Фестиваль огней",
     "text": "Every evening in Giran from 20:00.", "textRu": "Каждый вечер в Гиране с 20:00."},
    {"date": "May 01 09:15", "category": "news", "title": "Server moved to new hardware",
     "text": "Thanks for your patience."},
], ensure_ascii=False, indent=1).encode("utf-8"))

online = [0]
lock = threading.Lock()


def count(delta):
    with lock:
        online[0] += delta
        write("online.txt", b"%d\n" % online[0])


def hold(conn, counted):
    if counted:
        count(1)
    with conn:
        while conn.recv(4096):
            pass
    if counted:
        count(-1)


def listen(port):
    s = socket.create_server(("127.0.0.1", port))
    while True:
        conn, _ = s.accept()
        threading.Thread(target=hold, args=(conn, port == GAME), daemon=True).start()


count(0)
for port in (LOGIN, GAME):
    threading.Thread(target=listen, args=(port,), daemon=True).start()
print("serving %s on http://127.0.0.1:%d, login %d, game %d" % (root, HTTP, LOGIN, GAME), flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", HTTP), partial(http.server.SimpleHTTPRequestHandler, directory=root)).serve_forever()
