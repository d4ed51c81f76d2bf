# SMTP server for the tests: aiosmtpd on HOST:25 storing each message in MAILDIR, with AUTH LOGIN
# for USER/PASSWORD. It binds the port as root, then runs as nobody so that dovecot can read the
# messages.
import asyncio, os, sys
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

host, maildir, user, password = sys.argv[1:5]

def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok, handled=False)

async def main():
    loop = asyncio.get_running_loop()
    server = await loop.create_server(lambda: SMTP(Mailbox(maildir), authenticator=authenticator, auth_require_tls=False, auth_required=False), host, 25)
    os.setgid(65534)
    os.setuid(65534)
    async with server:
        await server.serve_forever()

asyncio.run(main())
