#!/usr/bin/env python3
# Stand-in for the market price service (the poe.ninja, api.poe2scout.com and web.poecdn.com URLs in
# src/App/Vision/MarketData*.cs), for machines without it. It is an HTTP CONNECT proxy on 127.0.0.1
# that ends TLS itself with a certificate for the requested host, signed by a CA it makes with openssl
# at start, and answers from a data folder:
#   <data>/<League>/core.json           core currencies, rates, primary (and secondary) of the league
#   <data>/<League>/exchange/<type>.json items and lines of an exchange overview type
#   <data>/<League>/items/<type>.json    lines of a stash item overview type
#   <data>/<League>/scout/<apiId>.json   a currency quote; PriceLogs carry HoursAgo, turned into times
#   <data>/icons/<file>.png              icons, by file name
# The league list is the folders holding core.json. A type without a file is an empty overview;
# a file that is not valid JSON is answered with 500.
# Usage: python3 priceservice.py <data> <seconds> [port=18443] [workdir]
#   It prints "ca=<workdir>/ca.crt port=<port>" and stops by itself after <seconds>.
# Trust the CA for Mono under a scratch HOME, then point the program at the proxy:
#   export HOME=/tmp/scratch-home; mkdir -p $HOME; cert-sync --user <workdir>/ca.crt
#   HTTPS_PROXY=http://127.0.0.1:18443 mono Program.exe ...
# Check by hand: curl --proxy http://127.0.0.1:18443 --cacert <workdir>/ca.crt https://poe.ninja/poe2/api/data/index-state
import datetime, http.server, json, os, re, socketserver, ssl, subprocess, sys, tempfile, threading, urllib.parse

data, seconds = os.path.abspath(sys.argv[1]), float(sys.argv[2])
port = int(sys.argv[3]) if len(sys.argv) > 3 else 18443
work = sys.argv[4] if len(sys.argv) > 4 else tempfile.mkdtemp(prefix="priceservice-")
os.makedirs(work, exist_ok=True)
ca_key, ca_crt, leaf_key = (os.path.join(work, n) for n in ("ca.key", "ca.crt", "leaf.key"))

def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, capture_output=True)

openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_crt, "-days", "2",
        "-subj", "/CN=priceservice stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
openssl("genrsa", "-out", leaf_key, "2048")
contexts, lock = {}, threading.Lock()

def context_for(host):
    with lock:
        if host not in contexts:
            csr, crt, ext = (os.path.join(work, host + s) for s in (".csr", ".crt", ".ext"))
            with open(ext, "w") as f: f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
            openssl("req", "-new", "-key", leaf_key, "-subj", "/CN=" + host, "-out", csr)
            openssl("x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-days", "2", "-extfile", ext, "-out", crt)
            ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); ctx.load_cert_chain(crt, leaf_key); contexts[host] = ctx
        return contexts[host]

def read_json(*parts):
    path = os.path.join(data, *parts)
    if not os.path.isfile(path): return None
    with open(path, encoding="utf-8") as f: return json.load(f)

def safe(name):
    return name if name and "/" not in name and "\\" not in name and not name.startswith(".") else None

def leagues():
    return sorted(n for n in os.listdir(data) if os.path.isfile(os.path.join(data, n, "core.json")))

def answer(host, path, query):
    q = {k: v[0] for k, v in urllib.parse.parse_qs(query).items()}
    league, kind = safe(q.get("league")), safe(q.get("type"))
    if host == "poe.ninja" and path == "/poe2/api/data/index-state":
        return {"economyLeagues": [{"name": n, "url": re.sub(r"[^a-z0-9]", "", n.lower()), "displayName": n} for n in leagues()]}
    if host == "poe.ninja" and path in ("/poe2/api/economy/exchange/current/overview", "/poe2/api/economy/stash/current/item/overview"):
        if not league or not kind or league not in leagues(): return None
        core, exchange = read_json(league, "core.json"), path.endswith("exchange/current/overview")
        part = read_json(league, "exchange" if exchange else "items", kind + ".json") or {}
        reply = {"core": core, "lines": part.get("lines", [])}
        if exchange: reply["items"] = part.get("items", [])
        return reply
    m = re.fullmatch(r"/poe2/Leagues/([^/]+)/Currencies/([^/]+)", path)
    if host == "api.poe2scout.com" and m:
        league, api = safe(urllib.parse.unquote(m.group(1))), safe(urllib.parse.unquote(m.group(2)))
        quote = read_json(league, "scout", api + ".json") if league and api else None
        if quote is None: return None
        now, logs = datetime.datetime.now(datetime.timezone.utc), []
        for log in quote.get("PriceLogs", []):
            log = dict(log); log["Time"] = (now - datetime.timedelta(hours=log.pop("HoursAgo", 0))).strftime("%Y-%m-%dT%H:%M:%SZ"); logs.append(log)
        newest = min(quote.get("PriceLogs", []), key=lambda l: l.get("HoursAgo", 0), default={})
        return dict(quote, PriceLogs=logs, CurrentPrice=newest.get("Price"))
    return None

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version, tunnel = "HTTP/1.1", None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established"); self.end_headers(); self.wfile.flush()
        self.connection = context_for(host).wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb", self.rbufsize)
        self.wfile = socketserver._SocketWriter(self.connection)
        self.tunnel, self.close_connection = host, False

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        host = self.tunnel or url.hostname
        body, kind = None, "application/json"
        if host in ("web.poecdn.com", "poe.ninja") and url.path.endswith(".png"):
            name = safe(os.path.basename(url.path))
            path = os.path.join(data, "icons", name) if name else ""
            if os.path.isfile(path):
                with open(path, "rb") as f: body, kind = f.read(), "image/png"
        else:
            try: reply = answer(host, url.path, url.query)
            except ValueError: self.send_error(500); return
            if reply is not None: body = json.dumps(reply).encode()
        if body is None: self.send_error(404); return
        self.send_response(200); self.send_header("Content-Type", kind); self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)

class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True

server = Server(("127.0.0.1", port), Handler)
threading.Timer(seconds, server.shutdown).start()
print("ca=%s port=%d" % (ca_crt, server.server_address[1]), flush=True)
server.serve_forever()
