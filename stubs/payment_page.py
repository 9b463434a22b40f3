#!/usr/bin/env python3
"""Stand-in for the payment page (PayTR checkout, opened in the browser from the licence reply's checkout_url).

It never takes a payment and always answers unpaid: GET shows the plan the program chose
(the plan query parameter) and the device with "Ödeme alınmadı" and a link back to the program
(stokdepo://odeme).
Usage: python3 stubs/payment_page.py PORT
"""
import html, re, urllib.parse
from serve import Handler, serve, port_argument


class Payment(Handler):
    def do_GET(self):
        query = urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query)
        device = query.get("device", [""])[0]
        if not re.fullmatch(r"[0-9a-f]{64}", device):
            return self.send(400, {"paid": False, "error": "Cihaz kimliği eksik veya geçersiz."})
        plan = html.escape(query.get("plan", ["seçilmedi"])[0])
        self.send(200, f"<!doctype html><meta charset=utf-8><title>Ödeme (yerel)</title><h1>Ödeme alınmadı</h1>"
                       f"<p>Bu yerel sayfa ödeme almaz. Paket: {plan}. Cihaz: {device[:12]}…</p>"
                       f"<p><a href=\"stokdepo://odeme\">Stok Depo'ya dön</a></p>", "text/html; charset=utf-8")


if __name__ == "__main__":
    serve(Payment, port_argument(__doc__))
