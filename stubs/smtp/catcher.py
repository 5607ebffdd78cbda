#!/usr/bin/env python3
"""Stand-in for the SMTP server the portal and the e-mail service send through: it accepts mail on
127.0.0.1, offers STARTTLS and AUTH (LOGIN and PLAIN, any account, as the code insists on both),
and writes each message it receives to a file in the given folder.

    catcher.py PORT FOLDER CERT KEY
"""
import base64
import os
import socketserver
import ssl
import sys
import time

PORT, FOLDER, CERT, KEY = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def read(self):
        return self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        self.reply("220 localhost SMTP catcher")
        sender, recipients, user, secure = None, [], None, False
        while True:
            line = self.read()
            if not line and self.rfile.closed:
                return
            verb = line.split(" ", 1)[0].upper()
            arg = line[len(verb):].strip()
            if verb in ("EHLO", "HELO"):
                self.reply("250-localhost" if verb == "EHLO" else "250 localhost")
                if verb == "EHLO":
                    if not secure:
                        self.reply("250-STARTTLS")
                    self.reply("250 AUTH LOGIN PLAIN")
            elif verb == "STARTTLS" and not secure:
                self.reply("220 ready to start TLS")
                context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                context.set_ciphers("DEFAULT:@SECLEVEL=0")
                context.minimum_version = ssl.TLSVersion.TLSv1
                context.load_cert_chain(CERT, KEY)
                self.request = context.wrap_socket(self.request, server_side=True)
                self.rfile = self.request.makefile("rb")
                self.wfile = self.request.makefile("wb")
                secure, sender, recipients = True, None, []
            elif verb == "AUTH":
                parts = arg.split()
                if parts[0].upper() == "PLAIN":
                    token = parts[1] if len(parts) > 1 else (self.reply("334 ") or self.read())
                    user = base64.b64decode(token).split(b"\0")[1].decode()
                else:
                    self.reply("334 VXNlcm5hbWU6")
                    user = base64.b64decode(self.read()).decode()
                    self.reply("334 UGFzc3dvcmQ6")
                    self.read()
                self.reply("235 authenticated")
            elif verb == "MAIL":
                sender, recipients = arg.split(":", 1)[1].strip(), []
                self.reply("250 ok")
            elif verb == "RCPT":
                recipients.append(arg.split(":", 1)[1].strip())
                self.reply("250 ok")
            elif verb == "DATA":
                self.reply("354 end with <CRLF>.<CRLF>")
                lines = []
                while True:
                    data = self.read()
                    if data == ".":
                        break
                    lines.append(data[1:] if data.startswith("..") else data)
                name = os.path.join(FOLDER, "%d-%d.eml" % (time.time() * 1000000, os.getpid()))
                with open(name, "w") as out:
                    out.write("X-Catcher-From: %s\nX-Catcher-To: %s\nX-Catcher-User: %s\nX-Catcher-TLS: %s\n"
                              % (sender, ", ".join(recipients), user, secure))
                    out.write("\n".join(lines) + "\n")
                self.reply("250 stored")
            elif verb == "RSET":
                sender, recipients = None, []
                self.reply("250 ok")
            elif verb == "NOOP":
                self.reply("250 ok")
            elif verb == "QUIT":
                self.reply("221 bye")
                return
            elif not line:
                return
            else:
                self.reply("502 command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    with Server(("127.0.0.1", PORT), Session) as server:
        server.serve_forever()
