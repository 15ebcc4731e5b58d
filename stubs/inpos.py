"""Stand-in for an Inpos GMP3 ÖKC (POS device) and its line protocol over TCP. Usage: inpos.py PORT SERIAL"""
import json, select, socketserver, sys
from datetime import datetime

PORT, SERIAL = int(sys.argv[1]), sys.argv[2]
receipts = [0]


class Handler(socketserver.BaseRequestHandler):
    def send(self, line):
        self.request.sendall((line + "\n").encode())

    def handle(self):
        self.lines = self.request.makefile("rb", 0)  # unbuffered, so that select sees what is unread
        for line in iter(self.lines.readline, b""):
            cmd, _, arg = line.decode().strip().partition(" ")
            if cmd in ("SATIS", "IADE"):
                self.send(self.sale(json.loads(arg), cmd == "IADE"))
            elif cmd != "IPTAL":  # an IPTAL that came after its sale ended is dropped
                self.send({"SERI": SERIAL, "NABIZ": "OK", "DURUM": "Inpos %s hazır, son fiş %d" % (SERIAL, receipts[0])}
                          .get(cmd, "HATA Bilinmeyen komut: " + cmd))

    def sale(self, job, refund):
        parts, paid = job["Odemeler"], []
        if not parts:
            return "HATA Ödeme yok."
        for n, part in enumerate(parts, 1):
            for _ in range(2):
                self.send("MESAJ %d/%d: %.2f TL %s" % (n, len(parts), part["Tutar"] / 100, part["Tip"]))
                if select.select([self.request], [], [], 1)[0] and self.lines.readline().strip() == b"IPTAL":
                    return json.dumps({"Odeme_Id": job["Odeme_Id"], "Durum": 7, "Mesaj": "İşlem cihazda iptal edildi."})
            paid.append({"Tip": part["Tip"], "Tutar": part["Tutar"], "Banka_Kod": str(part["Banka"] or ""),
                         "Banka_Adi": part["Banka_Adi"] or ""})
        receipts[0] += 1
        return json.dumps({"Odeme_Id": job["Odeme_Id"], "Durum": 4, "Odemeler": paid, "Fis": {
            "Fis_No": str(receipts[0]), "Z_No": "1", "Eku_No": "1", "Tarih": datetime.now().strftime("%d.%m.%Y %H:%M:%S"),
            "Belge_Tur": "Iade" if refund else (job["Belge"] or {}).get("Tip") or "Fis"}})


socketserver.ThreadingTCPServer.allow_reuse_address = socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler).serve_forever()
