#!/bin/bash
# Local mail servers for tries and tests: Dovecot (IMAP 127.0.0.1:1143, submission 127.0.0.1:1587,
# LMTP on a unix socket) and OpenSMTPD (127.0.0.1:1025, delivering into Dovecot), bound to 127.0.0.1.
# Account: user@example.test / secret, no encryption.
#   scripts/mailservers.sh start   — writes the settings into a temp folder, starts both, waits until they answer
#   scripts/mailservers.sh stop    — stops them again
set -e
DIR=${MAILSERVERS_DIR:-/tmp/sytaren-mail}

wait_port() {
    for _ in $(seq 1 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
        sleep 0.2
    done
    echo "port $1 does not answer" >&2
    return 1
}

stop() {
    [ -f "$DIR/smtpd.pid" ] && kill "$(cat "$DIR/smtpd.pid")" 2>/dev/null || true
    [ -f "$DIR/dovecot.conf" ] && doveadm -c "$DIR/dovecot.conf" stop 2>/dev/null || true
    sleep 0.5
}

start() {
    stop
    rm -rf "$DIR"
    mkdir -p "$DIR/base" "$DIR/state" "$DIR/mail"
    chown mail:mail "$DIR/mail"
    echo 'user@example.test:{PLAIN}secret' > "$DIR/users"
    cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/base
state_dir = $DIR/state
log_path = $DIR/dovecot.log
protocols = imap lmtp submission
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
mail_location = maildir:$DIR/mail/%u
mail_uid = mail
mail_gid = mail
first_valid_uid = 8
hostname = localhost
submission_relay_host = 127.0.0.1
submission_relay_port = 1025
submission_relay_trusted = yes
passdb {
  driver = passwd-file
  args = $DIR/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$DIR/mail/%u
}
protocol imap {
  mail_max_userip_connections = 100
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 1143
  }
}
service submission-login {
  inet_listener submission {
    address = 127.0.0.1
    port = 1587
  }
}
service lmtp {
  unix_listener $DIR/lmtp {
    mode = 0666
  }
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \\Junk
    auto = subscribe
  }
}
CONF
    cat > "$DIR/smtpd.conf" <<CONF
table users { "@" = "mail" }
listen on 127.0.0.1 port 1025
action "deliver" lmtp "$DIR/lmtp" rcpt-to virtual <users>
match from any for any action "deliver"
CONF
    chmod 600 "$DIR/smtpd.conf"
    dovecot -c "$DIR/dovecot.conf"
    smtpd -f "$DIR/smtpd.conf"
    for _ in $(seq 1 25); do
        pid=$(pgrep -o -f "smtpd -f $DIR/smtpd.conf" || true)
        [ -n "$pid" ] && break
        sleep 0.2
    done
    echo "$pid" > "$DIR/smtpd.pid"
    wait_port 1143
    wait_port 1587
    wait_port 1025
    echo "mail servers are running (IMAP 127.0.0.1:1143, SMTP 127.0.0.1:1587)"
}

case "$1" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
