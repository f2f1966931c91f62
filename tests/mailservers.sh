#!/usr/bin/env bash
# Starts the real mail servers from Debian's packages on 127.0.0.1, each only where its port does not
# listen yet: aiosmtpd for SMTP on port 25, storing each message in $MAILDIR/new, and dovecot for POP3 on
# port 110, with one user (renbevel, password secret). Returns once both listen.
set -eu
DIR=/tmp/renbevel
MAILDIR=$DIR/maildir
listens() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
mkdir -p "$DIR"

if ! listens 25; then
	setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$MAILDIR" \
		> "$DIR/aiosmtpd.log" 2>&1 < /dev/null &
fi

if ! listens 110; then
	mkdir -p "$DIR/dovecot" "$DIR/home"
	chown nobody:nogroup "$DIR/home"
	echo 'renbevel:{PLAIN}secret' > "$DIR/dovecot/passwd"
	cat > "$DIR/dovecot/dovecot.conf" <<CONF
protocols = pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
base_dir = $DIR/dovecot/run
log_path = $DIR/dovecot/dovecot.log
passdb {
	driver = passwd-file
	args = $DIR/dovecot/passwd
}
userdb {
	driver = static
	args = uid=nobody gid=nogroup home=$DIR/home/%u
}
mail_location = maildir:~/Maildir
CONF
	dovecot -c "$DIR/dovecot/dovecot.conf"
fi

for i in $(seq 50); do
	listens 25 && listens 110 && exit 0
	sleep 0.2
done
echo "mail servers did not start; see $DIR" >&2
exit 1
