#!/usr/bin/env python3
"""Stand-in server for the outside services the converter calls, for use on this machine only.

It is not the real wFirma, Fakturownia, NBP or update server: it serves, under path prefixes, the
calls the program makes, doing the work from the data files in stubs/data and stubs/updates:
  /wfirma/MODULE/ACTION       wFirma's XML API (user_companies, declaration_countries, vat_codes,
                              invoices/find, invoices/add), keys checked against data/accounts.json
  /fakturownia/ACCOUNT/invoices.json   Fakturownia's invoice list from data/fakturownia_invoices.csv
  /nbp/exchangerates/rates/a/CODE/FROM/TO/   NBP table A mid rates from data/nbp_rates.csv
  /updates/manifest.json      a manifest for the newest build placed in stubs/updates
Usage: python3 stubs/server.py --port N   (0 picks a free port; the first line printed names it)
       [--end-with-stdin]   (ends when its standard input closes, as the tests start it)
Standard library only. Invoices added to wFirma are kept in memory until the server stops.
"""
import argparse
import csv
import datetime
import hashlib
import json
import os
import re
import sys
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
UPDATES = os.path.join(HERE, "updates")


def read_csv(name):
    with open(os.path.join(DATA, name), encoding="utf-8", newline="") as f:
        return list(csv.DictReader(f, delimiter=";"))


ACCOUNTS = json.load(open(os.path.join(DATA, "accounts.json"), encoding="utf-8"))
COMPANIES = read_csv("wfirma_companies.csv")
VAT_CODES = [dict(zip(["country_id", "country_name", "country_code", "id", "code", "rate"], row))
             for row in csv.reader(open(os.path.join(HERE, "..", "src", "WfirmaVatMatrix.csv"), encoding="utf-8"), delimiter=";")][1:]
DOCUMENTS = read_csv("fakturownia_invoices.csv")
RATES = read_csv("nbp_rates.csv")
STORE = {"next_id": 70001, "invoices": []}
LOCK = threading.Lock()


# ---------------------------------------------------------------- wFirma
def api(inner, code="OK", message=None):
    error = "<errors><error><message>%s</message></error></errors>" % escape(message) if message else ""
    return '<?xml version="1.0" encoding="UTF-8"?>\n<api>%s<status><code>%s</code></status>%s</api>' % (inner, code, error)


def element(name, value):
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


def wfirma(handler, module, action, query, body):
    keys = ACCOUNTS["wfirma"]
    if any(handler.headers.get(k, "") != keys[k] for k in ("accessKey", "secretKey", "appKey")):
        return 401, api("", "AUTH", "Nieprawidłowe klucze API.")
    try:
        request = ET.fromstring(body or "<api/>")
    except ET.ParseError:
        return 200, api("", "INPUT ERROR", "Nieprawidłowy XML żądania.")
    company_id = query.get("company_id", [""])[0]
    if module != "user_companies" and not any(c["id"] == company_id for c in COMPANIES):
        return 200, api("", "COMPANY ID REQUIRED", "Nieznana firma %s." % company_id)
    if (module, action) == ("user_companies", "find"):
        limit = int(request.findtext(".//parameters/limit") or 20)
        page = int(request.findtext(".//parameters/page") or 1)
        rows = COMPANIES[(page - 1) * limit:page * limit]
        items = "".join("<user_company><company>%s%s%s%s%s</company></user_company>" % (
            element("id", c["id"]), element("name", c["name"]), element("nip", c["nip"]), element("tax", c["tax"]),
            element("vat_payer", c["vat_payer"])) for c in rows)
        return 200, api("<user_companies>%s</user_companies>" % items)
    if (module, action) == ("declaration_countries", "find"):
        seen = {}
        for v in VAT_CODES:
            if v["country_code"]:
                seen.setdefault(v["country_id"], v)
        items = "".join("<declaration_country>%s%s%s</declaration_country>" % (
            element("id", v["country_id"]), element("name", v["country_name"]), element("code", v["country_code"])) for v in seen.values())
        return 200, api("<declaration_countries>%s</declaration_countries>" % items)
    if (module, action) == ("vat_codes", "find"):
        items = "".join("<vat_code>%s%s%s<declaration_country>%s</declaration_country></vat_code>" % (
            element("id", v["id"]), element("code", v["code"]), element("rate", v["rate"]), element("id", v["country_id"])) for v in VAT_CODES)
        return 200, api("<vat_codes>%s</vat_codes>" % items)
    if (module, action) == ("invoices", "find"):
        number = (request.findtext(".//conditions/condition/value") or "").strip().lower()
        with LOCK:
            hits = [i for i in STORE["invoices"] if i["company_id"] == company_id and i["fullnumber"].lower() == number]
        items = "".join("<invoice>%s%s</invoice>" % (element("id", i["id"]), element("fullnumber", i["fullnumber"]))
                        for i in sorted(hits, key=lambda i: -i["id"])[:10])
        return 200, api("<invoices>%s</invoices>" % items)
    if (module, action) == ("invoices", "add"):
        invoice = request.find("./invoices/invoice")
        problems = check_invoice(invoice)
        if problems:
            return 200, api("", "ERROR", "; ".join(problems))
        with LOCK:
            new_id = STORE["next_id"]
            STORE["next_id"] += 1
            STORE["invoices"].append({"id": new_id, "company_id": company_id, "fullnumber": invoice.findtext("fullnumber").strip(),
                                      "xml": ET.tostring(invoice, encoding="unicode")})
        return 200, api("<invoices><invoice>%s%s%s</invoice></invoices>" % (
            element("id", new_id), element("fullnumber", invoice.findtext("fullnumber").strip()), element("type", invoice.findtext("type") or "")))
    return 404, api("", "ACTION NOT FOUND", "Nieznana akcja %s/%s." % (module, action))


def check_invoice(invoice):
    """The checks a write must pass: number, dates, contractor, and VAT lines whose code exists for
    the right country and whose amounts add up."""
    if invoice is None:
        return ["Brak elementu invoice."]
    problems = []
    if not (invoice.findtext("fullnumber") or "").strip():
        problems.append("Brak numeru dokumentu.")
    for name in ("date", "disposaldate"):
        try:
            datetime.date.fromisoformat(invoice.findtext(name) or "")
        except ValueError:
            problems.append("Nieprawidłowa data %s." % name)
    country = (invoice.findtext("contractor/country") or "").strip()
    if not (invoice.findtext("contractor/name") or "").strip() or not country:
        problems.append("Brak nazwy lub kraju kontrahenta.")
    oss = invoice.findtext("type_of_sale") == "WSTO_EE"
    if oss and not (invoice.findtext("vat_moss_detail/evidence1_type") and invoice.findtext("vat_moss_detail/evidence2_type")):
        problems.append("Sprzedaż WSTO_EE wymaga dwóch dowodów.")
    lines = invoice.findall("vat_contents/vat_content")
    if not lines:
        problems.append("Brak pozycji VAT.")
    for line in lines:
        code = next((v for v in VAT_CODES if v["id"] == (line.findtext("vat_code/id") or "").strip()), None)
        if code is None:
            problems.append("Nieznany kod VAT %s." % line.findtext("vat_code/id"))
        elif (code["country_code"] or "PL").replace("EL", "GR") != (country if oss else "PL").replace("EL", "GR"):
            problems.append("Kod VAT %s nie dotyczy kraju %s." % (code["id"], country))
        try:
            net, tax, gross = (float(line.findtext(n)) for n in ("netto", "tax", "brutto"))
            if abs(net + tax - gross) > 0.011:
                problems.append("Netto i VAT nie sumują się do brutto.")
        except (TypeError, ValueError):
            problems.append("Nieprawidłowe kwoty pozycji VAT.")
    return problems


# ---------------------------------------------------------------- Fakturownia
def month_start(day, shift=0):
    month = day.month - 1 + shift
    return datetime.date(day.year + month // 12, month % 12 + 1, 1)


def period_range(query):
    today = datetime.date.today()
    period = query.get("period", [""])[0]
    if period == "this_month":
        return month_start(today), month_start(today, 1) - datetime.timedelta(1)
    if period == "last_month":
        return month_start(today, -1), month_start(today) - datetime.timedelta(1)
    if period == "this_year":
        return datetime.date(today.year, 1, 1), datetime.date(today.year, 12, 31)
    if period == "more":
        return (datetime.date.fromisoformat(query.get("date_from", ["1900-01-01"])[0]),
                datetime.date.fromisoformat(query.get("date_to", ["2999-12-31"])[0]))
    raise ValueError(period)


def document_json(row, seller, positions):
    doc = {k: v for k, v in row.items() if k not in ("account", "positions")}
    doc.update(seller)
    doc.pop("api_token", None)
    doc["id"] = int(row["id"])
    doc["invoice_id"] = int(row["invoice_id"]) if row["invoice_id"] else None
    doc["use_oss"] = row["use_oss"] == "true"
    doc["exclude_from_stock_level"] = row["exclude_from_stock_level"] == "true"
    doc["recipient_name"] = row["buyer_name"] if row["recipient_street"] else ""
    lines = []
    for part in filter(None, row["positions"].split("|")):
        tax, net, gross = part.split(":")
        lines.append({"name": "Towar", "quantity": "1.0", "tax": tax, "total_price_net": net, "total_price_gross": gross})
    net = sum(float(p["total_price_net"]) for p in lines)
    gross = sum(float(p["total_price_gross"]) for p in lines)
    doc.update(price_net="%.2f" % net, price_gross="%.2f" % gross, price_tax="%.2f" % (gross - net))
    if positions:
        doc["positions"] = lines
    return doc


def fakturownia(account, query):
    settings = ACCOUNTS["fakturownia"].get(account)
    if settings is None or query.get("api_token", [""])[0] != settings["api_token"]:
        return 401, {"code": "error", "message": "You must be logged in to gain access to this site"}
    try:
        first, last = period_range(query)
    except ValueError:
        return 400, {"code": "error", "message": "Invalid date"}
    page = max(1, int(query.get("page", ["1"])[0]))
    per_page = min(100, max(1, int(query.get("per_page", ["25"])[0])))
    rows = [r for r in DOCUMENTS if r["account"] == account and first <= datetime.date.fromisoformat(r["issue_date"]) <= last]
    positions = query.get("include_positions", [""])[0] == "true"
    return 200, [document_json(r, settings, positions) for r in rows[(page - 1) * per_page:page * per_page]]


# ---------------------------------------------------------------- NBP
def nbp(code, first, last):
    try:
        start, end = datetime.date.fromisoformat(first), datetime.date.fromisoformat(last)
    except ValueError:
        return 400, "400 BadRequest - Błędny zakres dat / Invalid date range"
    if (end - start).days > 93 or end < start:
        return 400, "400 BadRequest - Przekroczony limit 93 dni / Limit of 93 days has been exceeded"
    rates = [r for r in RATES if r["code"] == code.upper() and start <= datetime.date.fromisoformat(r["effectiveDate"]) <= end]
    if not rates:
        return 404, "404 NotFound - Not Found - Brak danych"
    rates.sort(key=lambda r: r["effectiveDate"])
    return 200, {"table": "A", "currency": code.lower(), "code": code.upper(),
                 "rates": [{"no": r["no"], "effectiveDate": r["effectiveDate"], "mid": float(r["mid"])} for r in rates]}


# ---------------------------------------------------------------- updates
def file_version(path):
    """The FileVersion string of a .NET build's version resource, as a tuple of numbers."""
    data = open(path, "rb").read()
    key = "FileVersion\0".encode("utf-16-le")
    at = data.find(key)
    if at < 0:
        return None
    at += len(key)
    while data[at:at + 2] == b"\0\0":
        at += 2
    end = at
    while data[end:end + 2] != b"\0\0":
        end += 2
    text = data[at:end].decode("utf-16-le")
    return tuple(int(p) for p in re.findall(r"\d+", text)) or None


def newest_build():
    builds = []
    for name in os.listdir(UPDATES) if os.path.isdir(UPDATES) else []:
        path = os.path.join(UPDATES, name)
        if name.lower().endswith(".exe") and os.path.isfile(path):
            version = file_version(path)
            if version:
                builds.append((version, name, path))
    return max(builds) if builds else None


def manifest(host):
    build = newest_build()
    if build is None:
        return 404, {"error": "Brak kompilacji w stubs/updates."}
    version, name, path = build
    notes_file = path[:-4] + ".txt"
    notes = open(notes_file, encoding="utf-8").read() if os.path.exists(notes_file) else "Wersja %s." % ".".join(map(str, version[:3]))
    return 200, {"Version": ".".join(map(str, version)), "DownloadUrl": "http://%s/updates/files/%s" % (host, name),
                 "Sha256": hashlib.sha256(open(path, "rb").read()).hexdigest(), "ReleaseNotes": notes}


# ---------------------------------------------------------------- HTTP
class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        data = body if isinstance(body, bytes) else (json.dumps(body, ensure_ascii=False) if kind == "application/json" and not isinstance(body, str) else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + ("" if kind == "application/octet-stream" else "; charset=utf-8"))
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        parts = [p for p in url.path.split("/") if p]
        if len(parts) == 3 and parts[0] == "fakturownia" and parts[2] == "invoices.json":
            return self.send(*fakturownia(parts[1], query), "application/json")
        if len(parts) == 7 and parts[:4] == ["nbp", "exchangerates", "rates", "a"]:
            status, body = nbp(parts[4], parts[5], parts[6])
            return self.send(status, body, "application/json" if status == 200 else "text/plain")
        if parts == ["updates", "manifest.json"]:
            return self.send(*manifest(self.headers.get("Host", "127.0.0.1")), "application/json")
        if len(parts) == 3 and parts[:2] == ["updates", "files"] and os.path.isfile(os.path.join(UPDATES, parts[2])):
            return self.send(200, open(os.path.join(UPDATES, parts[2]), "rb").read(), "application/octet-stream")
        self.send(404, "Not Found", "text/plain")

    def do_POST(self):
        url = urlsplit(self.path)
        parts = [p for p in url.path.split("/") if p]
        body = self.rfile.read(int(self.headers.get("Content-Length", "0") or 0)).decode("utf-8")
        if len(parts) == 3 and parts[0] == "wfirma":
            return self.send(*wfirma(self, parts[1], parts[2], parse_qs(url.query), body), "application/xml")
        self.send(404, "Not Found", "text/plain")

    def log_message(self, *args):
        pass


def main():
    global UPDATES
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--updates", default=UPDATES, help="folder holding newer builds (default stubs/updates)")
    parser.add_argument("--end-with-stdin", action="store_true", help="end when standard input closes")
    options = parser.parse_args()
    UPDATES = options.updates
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    print("listening on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    if options.end_with_stdin:
        threading.Thread(target=lambda: (sys.stdin.read(), server.shutdown()), daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
