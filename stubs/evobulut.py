"""Stand-in for Evobulut and for its till screens that queue jobs. Usage: evobulut.py PORT"""
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

# user: password, 2FA code or None, company, devices
USERS = {"ali": ("1234", "555111", "Ali Market", [{"Csn": "INP001", "Marka": "inpos"}]),
         "ayse": ("1234", None, "Ayşe Büfe", [{"Csn": "INP001", "Marka": "inpos"},
                  {"Csn": "BNZ002", "Marka": "benzetim"}, {"Csn": "HGN003", "Marka": "hugin"}])}
keys, queues, results = set(), {}, {}


class Handler(BaseHTTPRequestHandler):
    def reply(self, body=None, code=200):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        size = int(self.headers["Content-Length"] or 0)
        body = json.loads(self.rfile.read(size).decode()) if size else None
        if url.path == "/api/giris":
            user = USERS.get(body["Kullanici"])
            if not user or user[0] != body["Sifre"]:
                return self.reply({"Sonuc": "HATA", "Mesaj": "Kullanıcı kodu ya da şifre yanlış."})
            if user[1] and not body["Kod"]:
                return self.reply({"Sonuc": "2FA", "Mesaj": "Telefonunuza gelen doğrulama kodunu girin."})
            if user[1] and body["Kod"] != user[1]:
                return self.reply({"Sonuc": "HATA", "Mesaj": "Doğrulama kodu yanlış."})
            key = uuid.uuid4().hex
            keys.add(key)
            return self.reply({"Sonuc": "OK", "Firma_Adi": user[2], "Anahtar": key, "Cihazlar": user[3]})
        if body is None and url.path == "/api/sonuc":
            return self.reply(results.get(q["odeme_id"]))
        if body and url.path == "/api/is":
            return self.reply(queues.setdefault(q["csn"], []).append(body))
        if self.headers["Anahtar"] not in keys:
            return self.reply(code=401)
        if url.path == "/api/is":
            return self.reply((queues.get(q["csn"]) or [None]).pop(0))
        results[body["Odeme_Id"]] = body
        self.reply()

    do_POST = do_GET


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
