#!/usr/bin/env bash
# Test setup, run as root: a real SFTP server (Debian's openssh-server) on 127.0.0.1 port 22 with a
# local user, and the clearing house's folders. "stop" ends it.
set -euo pipefail
user=claims
password=claims-pass
pidfile=/run/sshd-backend-tests.pid

if [ "${1:-start}" = stop ]; then
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" && rm -f "$pidfile"
  exit 0
fi

# Already started by an earlier run.
[ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null && exit 0

if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q openssh-server
fi

id -u "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)

# Production folders are rooted, test folders lie in the login folder; responses are archived to done/.
for folder in /toEHG /fromEHG/done /Medical/toEHG /Medical/fromEHG/done \
              "$home/TEST/toEHG" "$home/TEST/fromEHG/done" "$home/Medical/toEHG/TEST" "$home/Medical/fromEHG/TEST/done"; do
  mkdir -p "$folder"
done
chown -R "$user:$user" /toEHG /fromEHG /Medical "$home"

mkdir -p /run/sshd
ssh-keygen -A >/dev/null
/usr/sbin/sshd -o ListenAddress=127.0.0.1 -o Port=22 -o PasswordAuthentication=yes -o PidFile="$pidfile"
