#!/usr/bin/env python3
"""Stand-in for the random names web service that SGSConsole's RandomName asks
(http://names.drycodes.com/N?nameOptions=boy_names|girl_names), which these machines can't reach.

Started as `python3 stubs/names_server.py PORT`, it listens on 127.0.0.1 and answers
GET /N?nameOptions=boy_names|girl_names with a JSON array of N names "First_Last", picked at
random from the short lists below. The program reaches it through the standard proxy setting:
http_proxy=http://127.0.0.1:PORT.
"""
import json
import random
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

FIRST = {
    "boy_names": ["Aaron", "Bruno", "Caleb", "Dmitri", "Emil", "Felix", "Goran", "Hugo", "Ivan", "Jonas"],
    "girl_names": ["Alma", "Beatrix", "Clara", "Dagny", "Elsa", "Freya", "Greta", "Hilde", "Ingrid", "Juno"],
}
LAST = ["Ashford", "Blackwood", "Crane", "Dunmore", "Everly", "Fairbanks", "Grimsby", "Hale", "Ironside", "Jarvis"]


class Names(BaseHTTPRequestHandler):
    def do_GET(self):
        # Through a proxy the request line holds the whole URL; urlsplit takes either form.
        url = urlsplit(self.path)
        option = parse_qs(url.query).get("nameOptions", [""])[0]
        count = url.path.strip("/")
        if option not in FIRST or not count.isdigit():
            self.send_error(404, "expected /N?nameOptions=boy_names|girl_names")
            return
        names = [random.choice(FIRST[option]) + "_" + random.choice(LAST) for _ in range(int(count))]
        body = json.dumps(names).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Names).serve_forever()
