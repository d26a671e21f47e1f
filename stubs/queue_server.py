# Stand-in for the LanreLor web service's request queue, which can't be had here.
# python3 stubs/queue_server.py PORT QUEUE.json TOKEN serves the requests in QUEUE.json on 127.0.0.1;
# a POST to .../Id prints the Id and its result and drops that request from the file.
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, queue_path, token = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Queue(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open, as HttpClient expects

    def answer(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.headers.get("Authorization") != "Bearer " + token:
            return self.answer(401)
        with open(queue_path, "rb") as f:
            self.answer(200, f.read())

    def do_POST(self):
        result = self.rfile.read(int(self.headers["Content-Length"])).decode()
        if self.headers.get("Authorization") != "Bearer " + token:
            return self.answer(401)
        request_id = self.path.rsplit("/", 1)[1]
        print(request_id, result, flush=True)
        with open(queue_path) as f:
            queue = [r for r in json.load(f) if r["Id"] != request_id]
        with open(queue_path, "w") as f:
            json.dump(queue, f)
        self.answer(200)


server = ThreadingHTTPServer(("127.0.0.1", port), Queue)
print("Serving", queue_path, "on port", port, flush=True)
server.serve_forever()
