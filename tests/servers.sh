#!/bin/bash
# Test servers on 127.0.0.1: vsftpd (FTP, port 2121), aiosmtpd (SMTP, port 25) and dovecot
# (POP3, port 11110) reading the Maildir that aiosmtpd writes. Run as root.
#   bash tests/servers.sh          installs and starts them, builds the solution, runs its tests, stops them
#   bash tests/servers.sh start    installs and starts them and prints the tests' settings
#   bash tests/servers.sh stop     stops what start started
set -u
here=$(cd "$(dirname "$0")" && pwd)
run=${TEST_SERVERS_DIR:-/tmp/pelrilor-test-servers}

export FTP_HOST=127.0.0.1 FTP_PORT=2121 FTP_USER=ftptest FTP_PASS=ftppass FTP_ROOT=/home/ftptest
export SMTP_HOST=127.0.0.1 MAIL_USER=alice MAIL_PASS=secret POP3_HOST=127.0.0.1 POP3_PORT=11110
export MAILDIR=$run/home/alice/Maildir

install() {
	command -v vsftpd >/dev/null && command -v dovecot >/dev/null && /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null && return
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends vsftpd python3-aiosmtpd dovecot-pop3d >/dev/null
}

wait_port() {
	for _ in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
		sleep 0.2
	done
	echo "port $1 did not open" >&2
	return 1
}

start() {
	install || return 1
	stop 2>/dev/null
	rm -rf "$run/home" "$FTP_ROOT/tests"
	mkdir -p "$run" /var/run/vsftpd/empty "$MAILDIR"/{new,cur,tmp}
	chmod 755 "$run"
	id "$FTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$FTP_USER"
	echo "$FTP_USER:$FTP_PASS" | chpasswd
	cat > "$run/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$FTP_PORT
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
ascii_upload_enable=YES
local_umask=022
chroot_local_user=YES
allow_writeable_chroot=YES
pasv_enable=YES
pasv_min_port=40000
pasv_max_port=40100
port_enable=YES
connect_from_port_20=NO
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
CONF
	/usr/sbin/vsftpd "$run/vsftpd.conf" >"$run/vsftpd.log" 2>&1 &
	echo $! > "$run/vsftpd.pid"

	echo "$MAIL_USER:{PLAIN}$MAIL_PASS" > "$run/passwd"
	chown -R nobody:nogroup "$run/home"
	cat > "$run/dovecot.conf" <<CONF
protocols = pop3
listen = 127.0.0.1
base_dir = $run/run
log_path = $run/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $run/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$run/home/%u
}
mail_location = maildir:~/Maildir
service pop3-login {
  inet_listener pop3 {
    address = 127.0.0.1
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF
	dovecot -F -c "$run/dovecot.conf" >>"$run/dovecot.log" 2>&1 &
	echo $! > "$run/dovecot.pid"

	/usr/bin/python3 "$here/smtpd.py" "$SMTP_HOST" "$MAILDIR" "$MAIL_USER" "$MAIL_PASS" >"$run/smtpd.log" 2>&1 &
	echo $! > "$run/smtpd.pid"

	wait_port "$FTP_PORT" && wait_port 25 && wait_port "$POP3_PORT"
}

stop() {
	for name in vsftpd smtpd dovecot; do
		[ -f "$run/$name.pid" ] || continue
		pid=$(cat "$run/$name.pid")
		kill "$pid" 2>/dev/null
		for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
		rm -f "$run/$name.pid"
	done
}

settings() {
	for v in FTP_HOST FTP_PORT FTP_USER FTP_PASS FTP_ROOT SMTP_HOST MAIL_USER MAIL_PASS POP3_HOST POP3_PORT MAILDIR; do
		echo "$v=${!v}"
	done
}

case "${1:-test}" in
	start) start && settings ;;
	stop) stop ;;
	test)
		start || { stop; exit 1; }
		dotnet build "$here/.." && dotnet test "$here/.." --no-build --blame-hang-timeout 5m
		rc=$?
		stop
		exit $rc ;;
	*) echo "usage: $0 [start|stop|test]" >&2; exit 2 ;;
esac
