#!/usr/bin/env python3
"""Stand-in for the Stok Depo licence server (the maker's server, not reachable here).

It always refuses: it checks the request (product, 64-hex device id), lists the plans with
their prices and a checkout address (device only) on the payment page stand-in, and never returns a token.
Usage: python3 stubs/license_server.py PORT [CHECKOUT_URL]
Program: STOKDEPO_LICENSE_URL=http://127.0.0.1:PORT/lisans
"""
import re, sys, urllib.parse
from serve import Handler, serve, port_argument

PLANS = [("monthly", "Aylık kullanım", 1, False, 79), ("six_months", "6 aylık kullanım", 6, False, 399),
         ("annual", "Yıllık kullanım", 12, False, 749), ("lifetime", "Süresiz kullanım", 0, True, 7000)]
TERMS = "Tek kişi/kurum ve bir bilgisayar. 4.x dahil. 30 günde bir doğrulama."


class License(Handler):
    checkout = "http://127.0.0.1:8402/odeme"

    def do_POST(self):
        request = self.body_json()
        if request is None or not re.fullmatch(r"[0-9a-f]{64}", str(request.get("device", ""))):
            return self.send(400, {"ok": False, "error": "Geçersiz lisans isteği."})
        if request.get("product") != "stok-depo-1":
            return self.send(200, {"ok": False, "error": "Bu ürün için lisans verilmez."})
        plans = [{"id": i, "name": n, "months": m, "lifetime": l, "price": p, "terms": TERMS if l else ""} for i, n, m, l, p in PLANS]
        query = urllib.parse.urlencode({"device": request["device"]})
        self.send(200, {"ok": True, "active": False, "price": PLANS[0][4], "plans": plans, "checkout_url": f"{self.checkout}?{query}",
                        "message": "Yerel deneme sunucusu: bu bilgisayar için aktif ödeme bulunamadı."})


if __name__ == "__main__":
    port = port_argument(__doc__)
    if len(sys.argv) > 2:
        License.checkout = sys.argv[2]
    serve(License, port)
