# Test helper: an SMTP server (aiosmtpd) on 127.0.0.1 that takes any login without TLS and writes each mail it
# gets, headed by the login, to FOLDER/N.eml. Usage: smtp_server.py PORT FOLDER
import pathlib
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult


class SaveMail:
    count = 0

    async def handle_DATA(self, server, session, envelope):
        SaveMail.count += 1
        login = "%s:%s" % (session.auth_data.login.decode(), session.auth_data.password.decode()) if session.auth_data else ""
        path = pathlib.Path(sys.argv[2], "%d.eml" % SaveMail.count)
        path.write_bytes(("Login: %s\n" % login).encode() + envelope.content)
        return "250 OK"


def accept(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=True, auth_data=auth_data)


Controller(SaveMail(), hostname="127.0.0.1", port=int(sys.argv[1]), authenticator=accept, auth_require_tls=False).start()
print("ready", flush=True)
threading.Event().wait()
