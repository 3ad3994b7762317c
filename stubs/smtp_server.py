#!/usr/bin/python3
"""Stand-in for the customers' mail server (SMTP): Debian's aiosmtpd does the server's work on
PORT with STARTTLS (TLS 1.0 and up, as Mono's SmtpClient offers) and AUTH for one user, and each
message it accepts is saved whole as MAILDIR/<time>-<recipient>.eml.
Usage: /usr/bin/python3 smtp_server.py PORT CERT KEY MAILDIR USER PASSWORD"""
import os, ssl, sys, time, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

warnings.simplefilter('ignore', DeprecationWarning)  # TLS 1.0 is allowed on purpose
port, cert, key, maildir, user, password = sys.argv[1:7]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers('DEFAULT:@SECLEVEL=0')
context.load_cert_chain(cert, key)
os.makedirs(maildir, exist_ok=True)


class Save:
    async def handle_DATA(self, server, session, envelope):
        for rcpt in envelope.rcpt_tos:
            with open(os.path.join(maildir, '%d-%s.eml' % (time.time_ns(), rcpt)), 'wb') as f:
                f.write(envelope.original_content)
        return '250 Message accepted for delivery'


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=isinstance(auth_data, LoginPassword)
                      and auth_data.login.decode() == user and auth_data.password.decode() == password)


Controller(Save(), hostname='127.0.0.1', port=int(port), tls_context=context, require_starttls=True,
           authenticator=authenticator, auth_required=True).start()
while True:
    time.sleep(3600)
