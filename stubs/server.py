# Stand-in for the parental API server (enroll.php, heartbeat.php at
# https://parental.service.example/parental-api/), which can't be had here. Parent accounts are
# in accounts.json beside this file; issued tokens are kept in memory. Its certificate and key are
# made once a machine by start.sh in /var/lib/parental-api, where its log goes too.
import http.server, json, os, secrets, ssl

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, 'accounts.json')) as f:
    accounts = json.load(f)
tokens = {}


class Api(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if self.path == '/parental-api/enroll.php':
            device = body.get('deviceId')
            if isinstance(device, str) and device and body.get('username') in accounts \
                    and accounts[body['username']] == body.get('password'):
                # A new token replaces the one issued before to the same device.
                tokens[device] = secrets.token_urlsafe(32)
                return self.answer(200, {'ok': True, 'apiToken': tokens[device]})
        elif self.path == '/parental-api/heartbeat.php':
            device = self.headers.get('X-Device-Id')
            if device in tokens and self.headers.get('Authorization') == 'Bearer ' + tokens[device] \
                    and body.get('deviceId') == device:
                print('heartbeat accepted', device, body.get('hostname'), body.get('occurredAt'), flush=True)
                return self.answer(200, {'ok': True})
        else:
            return self.answer(404, {'ok': False})
        self.answer(401, {'ok': False})

    def answer(self, status, reply):
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = http.server.ThreadingHTTPServer(('', 443), Api)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain('/var/lib/parental-api/cert.pem', '/var/lib/parental-api/key.pem')
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
