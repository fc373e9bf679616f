#!/usr/bin/env python3
# Stand-in for the licence server: a small HTTP server on 127.0.0.1 that refuses every request. It answers with the
# three fields that LicenseKeyEngine.DownloadLicenseKey reads, naming the product and customer asked for, and
# never makes a key. Usage: license_server.py PORT
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


class RefusingHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        product = query.get("productid", [""])[0]
        customer = query.get("customerid", [""])[0]
        body = json.dumps({
            "shortstatus": "REFUSED",
            "longstatus": "No license key is issued for product %s and customer %s." % (product, customer),
            "licensekey": "",
        }).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), RefusingHandler).serve_forever()
