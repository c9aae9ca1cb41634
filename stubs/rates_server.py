#!/usr/bin/env python3
"""Stand-in for the rate pages of the 66 Betamax providers that BetaMax-Checker
downloads in sites() (src/BetaMax/BetaMax2/betamax.cs); their sites cannot be
reached from here.

An HTTP proxy on 127.0.0.1: point http_proxy (or WebRequest.DefaultWebProxy) at
it. A GET of http://HOST/... for a provider of rates.txt renders that provider's
rate page, computed per request from rates.txt: each country's landline and
mobile rate times the provider's own factors; a rate of - is not listed. Any
other host gets 404.

    python3 stubs/rates_server.py [PORT]        (PORT defaults to 8080)
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "rates.txt")


def load():
    providers, countries, section = {}, [], None
    with open(DATA, encoding="utf-8") as f:
        for line in f:
            line = line.rstrip("\n")
            if line.startswith("["):
                section = line
            elif line and not line.startswith("#"):
                name, landline, mobile = line.split("\t")
                if section == "[providers]":
                    providers[name] = (float(landline), float(mobile))
                else:
                    countries.append((name, landline, mobile))
    return providers, countries


def rate(value, factor):
    return value if value == "free*" else "%.3f" % (float(value) * factor)


def page(host, factors, countries):
    rows = []
    for name, landline, mobile in countries:
        if landline != "-":
            rows.append('<tr><td class="column-country"><a href="/cheap-calls-to-%s">%s</a></td>'
                        '<td class="column-rate">%s</td></tr>' % (name, name, rate(landline, factors[0])))
        if mobile != "-":
            rows.append('<tr><td class="column-country">%s - Mobile</td><td class="column-rate">%s</td></tr>'
                        % (name, rate(mobile, factors[1])))
    return ('<html><head><meta property="og:url" content="http://www.%s/calling_rates/all" /></head>\n'
            '<body><table>\n%s\n</table></body></html>\n' % (host, "\n".join(rows)))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        providers, countries = load()
        if host not in providers:
            self.send_error(404)
            return
        body = page(host, providers[host], countries).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
