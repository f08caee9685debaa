# Local mail server for the monitor: Debian's aiosmtpd on localhost, standing in for the SMTP server
# that the monitor mails through. It requires STARTTLS (accepting TLS 1.0, all that Mono's SmtpClient
# offers) with a certificate for localhost that it makes and has Mono trust on its first start, accepts
# only the given login, and stores each message as a file in MAILDIR/new/.
# Usage: /usr/bin/python3 smtp_server.py PORT USERNAME PASSWORD MAILDIR
import os, ssl, subprocess, sys, threading, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

warnings.simplefilter("ignore", DeprecationWarning)  # for TLS 1.0
port, username, password, maildir = sys.argv[1:5]
here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, "localhost.pem"), os.path.join(here, "localhost-key.pem")
if not os.path.exists(cert):
    # A subject of its own (O=...), so that Mono matches it and not a certificate made for another checkout.
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=localhost/O=" + os.urandom(8).hex(), "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(cert, key)


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = auth_data.login == username.encode() and auth_data.password == password.encode()
    return AuthResult(success=ok, handled=False)  # handled=False: the server answers 535 on a refusal


controller = Controller(Mailbox(maildir), hostname="localhost", port=int(port), tls_context=context,
                        require_starttls=True, authenticator=authenticate, auth_require_tls=True)
controller.start()
print(f"listening on localhost:{port}, mail in {maildir}/new", flush=True)
threading.Event().wait()
