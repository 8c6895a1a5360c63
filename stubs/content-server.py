"""Stand-in for the content host content.gamehost.example: a static HTTPS file server.
Usage: content-server.py ROOT CERT KEY. Serves ROOT on 127.0.0.1:443; started by stubs/content-host."""
import functools, http.server, ssl, sys

root, cert, key = sys.argv[1:4]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
