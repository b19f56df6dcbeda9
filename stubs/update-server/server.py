# Stand-in for SimCity's update server (update.prod.simcity.com): serves the files of this folder on
# 127.0.0.1 by the request's path, also when the request line holds the whole URL (through http_proxy).
# Like the game's server, it answers only the game client, which names itself in its User-Agent.
import functools, http.server, os, sys, urllib.parse

class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def send_head(self):
        if not self.headers.get('User-Agent', '').startswith('Simcity-Game/'):
            self.send_error(403, 'Only the game client is served')
            return None
        return super().send_head()

handler = functools.partial(Handler, directory=os.path.dirname(os.path.abspath(__file__)))
http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), handler).serve_forever()
