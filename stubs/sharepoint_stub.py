# Stand-in for SharePoint's REST interface (_api/web) over a local directory: folder files and sub folders lists,
# Files/add, GetFileByServerRelativeUrl(...)/$value and folders (create), behind basic authentication
# (account spuser / sppwd). A server relative URL /sites/x/lib/a.txt is the file <root>/sites/x/lib/a.txt.
# Errors come back as SharePoint's JSON error. Usage: sharepoint_stub.py PORT ROOT
import base64, json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

ROOT = os.path.abspath(sys.argv[2])
ACCOUNT = "Basic " + base64.b64encode(b"spuser:sppwd").decode()

def local(url):
    path = os.path.abspath(os.path.join(ROOT, url.lstrip("/")))
    if not path.startswith(ROOT):
        raise PermissionError("Access denied.")
    return path

class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, content_type="application/json;odata=verbose"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, message):
        self.reply(status, {"error": {"code": "-2147024894, System.IO.FileNotFoundException", "message": {"lang": "en-US", "value": message}}})

    def handle_api(self, method):
        if self.headers.get("Authorization") != ACCOUNT:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="sharepoint"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        match = re.match(r"^.*?/_api/web/(.*)$", unquote(self.path))
        api = match.group(1) if match else ""
        m = re.match(r"^GetFolderByServerRelativeUrl\('(.*)'\)/(Files|Folders)$", api)
        if method == "GET" and m:
            folder = local(m.group(1))
            if not os.path.isdir(folder):
                return self.error(404, "File Not Found.")
            is_file = m.group(2) == "Files"
            items = [{"Name": n, "ServerRelativeUrl": m.group(1).rstrip("/") + "/" + n} for n in sorted(os.listdir(folder))
                     if os.path.isfile(os.path.join(folder, n)) == is_file]
            return self.reply(200, {"d": {"results": items}})
        m = re.match(r"^GetFolderByServerRelativeUrl\('(.*)'\)/Files/add\(url='(.*)',overwrite=(true|false)\)$", api)
        if method == "POST" and m:
            name = m.group(2).replace("''", "'")
            folder, target = local(m.group(1)), local(m.group(1).rstrip("/") + "/" + name)
            if not os.path.isdir(folder):
                return self.error(404, "File Not Found.")
            if os.path.exists(target) and m.group(3) == "false":
                return self.error(400, "A file with the name %s already exists." % name)
            with open(target, "wb") as f:
                f.write(body)
            return self.reply(200, {"d": {"Name": name, "ServerRelativeUrl": m.group(1).rstrip("/") + "/" + name}})
        m = re.match(r"^GetFileByServerRelativeUrl\('(.*)'\)/\$value$", api)
        if method == "GET" and m:
            path = local(m.group(1).replace("''", "'"))
            if not os.path.isfile(path):
                return self.error(404, "File Not Found.")
            with open(path, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        if method == "POST" and api == "folders":
            url = json.loads(body)["ServerRelativeUrl"]
            os.makedirs(local(url), exist_ok=True)
            return self.reply(201, {"d": {"ServerRelativeUrl": url}})
        self.error(400, "Unsupported request: " + api)

    def do_GET(self):
        self.handle_api("GET")

    def do_POST(self):
        self.handle_api("POST")

    def log_message(self, *args):
        pass

os.makedirs(ROOT, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
