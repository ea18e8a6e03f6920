#!/usr/bin/env python3
# Substituto do servidor de atualizacao do BririDex (updater.php), que nao se tem aqui.
# Responde ao POST do instalador (qualquer caminho) com o cliente de PASTA/<platform>/:
# BririDex.exe em "binary", os outros arquivos em "files", cada um com seu CRC-32
# (zlib, hex minusculo); no GET de url/<caminho codificado> devolve os bytes.
# Uso: python3 stubs/updater.py PASTA PORTA [RELEASE]   (em 127.0.0.1)
import http.server, json, os, sys, urllib.parse, zlib

folder, port = sys.argv[1], int(sys.argv[2])
release = sys.argv[3] if len(sys.argv) > 3 else None
EXE = "/BririDex.exe"


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, body, code=200, ctype="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        platform = json.loads(self.rfile.read(int(self.headers["Content-Length"]))).get("platform", "")
        root = os.path.join(folder, platform)
        if not platform or not os.path.isdir(root):
            return self.send(json.dumps({"error": "sem cliente para " + platform}).encode())
        answer = {"url": "http://127.0.0.1:%d/files/%s" % (port, urllib.parse.quote(platform)), "files": {}}
        for d, _, names in os.walk(root):
            for n in names:
                p = os.path.join(d, n)
                rel = "/" + os.path.relpath(p, root).replace(os.sep, "/")
                with open(p, "rb") as f:
                    crc = "%x" % zlib.crc32(f.read())
                if rel == EXE:
                    answer["binary"] = {"file": rel, "checksum": crc}
                else:
                    answer["files"][rel] = crc
        if release is not None:
            answer["release"] = release
        self.send(json.dumps(answer).encode())

    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path).path.split("/")
        p = os.path.join(folder, *[urllib.parse.unquote(s) for s in parts[2:]])
        if parts[1] != "files" or not os.path.isfile(p):
            return self.send(b"not found", 404, "text/plain")
        with open(p, "rb") as f:
            self.send(f.read(), ctype="application/octet-stream")


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
