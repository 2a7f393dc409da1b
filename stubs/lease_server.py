#!/usr/bin/env python3
"""Stand-in for the lease web service that BeltaNia's WebserviceOverride (ws_lease) calls.

A small SOAP 1.1 server on 127.0.0.1 that always refuses: leaseLicense answers with an empty
licence code, freeLicense with false, getProductVersion with no version. Any other request gets
a SOAP fault. Usage: python3 stubs/lease_server.py [PORT]  (default 8731)
"""
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NS = "http://tempuri.org/"
ANSWERS = {
    "leaseLicense": "<licenseCode></licenseCode>"
                    "<leaseValidStart>0001-01-01T00:00:00</leaseValidStart>"
                    "<leaseValidUntil>0001-01-01T00:00:00</leaseValidUntil>",
    "freeLicense": "false",
    "getProductVersion": "<dk_productVersion></dk_productVersion><dk_downloadLocation></dk_downloadLocation>",
}


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
            "<soap:Body>" + body + "</soap:Body></soap:Envelope>").encode("utf-8")


class LeaseHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        request = self.rfile.read(length).decode("utf-8", "replace")
        action = self.headers.get("SOAPAction", "").strip('"')
        operation = action[len(NS):] if action.startswith(NS) else ""
        if not operation:
            match = re.search(r"<soap:Body>\s*<(\w+)", request)
            operation = match.group(1) if match else ""
        if operation in ANSWERS:
            status = 200
            body = (f'<{operation}Response xmlns="{NS}"><{operation}Result>'
                    f"{ANSWERS[operation]}</{operation}Result></{operation}Response>")
        else:
            status = 500
            body = ("<soap:Fault><faultcode>soap:Client</faultcode>"
                    f"<faultstring>Unknown operation {operation}</faultstring></soap:Fault>")
        data = envelope(body)
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("lease stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8731
    server = ThreadingHTTPServer(("127.0.0.1", port), LeaseHandler)
    print(f"lease stand-in listening on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
