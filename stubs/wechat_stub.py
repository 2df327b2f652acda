# Stand-in for the WeChat work API (qyapi): gettoken issues tokens with an expiry, message/send and media/upload refuse
# an unknown or expired token, a sent message is recorded (GET /messages lists them), uploaded media is kept.
# A recipient named "refused" is refused (errcode 81013). Usage: wechat_stub.py PORT
import json, sys, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

tokens, messages, media = {}, [], {}

class Handler(BaseHTTPRequestHandler):
    def reply(self, obj):
        body = json.dumps(obj).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def token_ok(self, query):
        token = query.get("access_token", [""])[0]
        return token in tokens and tokens[token] > time.time()

    def do_GET(self):
        url = urlparse(self.path); query = parse_qs(url.query)
        if url.path == "/cgi-bin/gettoken":
            if not query.get("corpid") or not query.get("corpsecret"):
                return self.reply({"errcode": 40013, "errmsg": "invalid corpid"})
            token = "tok-" + uuid.uuid4().hex
            tokens[token] = time.time() + 7200
            return self.reply({"errcode": 0, "errmsg": "ok", "access_token": token, "expires_in": 7200})
        if url.path == "/messages":
            return self.reply(messages)
        self.reply({"errcode": 404, "errmsg": "unknown api"})

    def do_POST(self):
        url = urlparse(self.path); query = parse_qs(url.query)
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.token_ok(query):
            return self.reply({"errcode": 42001, "errmsg": "access_token expired"})
        if url.path == "/cgi-bin/message/send":
            msg = json.loads(data)
            if "refused" in (msg.get("touser") or "").split("|"):
                return self.reply({"errcode": 81013, "errmsg": "user & party & tag all invalid"})
            messages.append(msg)
            return self.reply({"errcode": 0, "errmsg": "ok"})
        if url.path == "/cgi-bin/media/upload":
            media_id = "media-" + uuid.uuid4().hex
            media[media_id] = data
            return self.reply({"errcode": 0, "errmsg": "ok", "type": query.get("type", [""])[0], "media_id": media_id, "created_at": str(int(time.time()))})
        self.reply({"errcode": 404, "errmsg": "unknown api"})

    def log_message(self, *args):
        pass

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
