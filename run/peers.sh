#!/bin/bash
# Starts the peers the service node and its tests need, each once: MariaDB (platform databases, account, schema),
# sshd on 127.0.0.1:2222 with the local user bisuitsftp, the SMTP peer on 127.0.0.1:2525,
# the WeChat work API stand-in on 127.0.0.1:8701 and the SharePoint stand-in on 127.0.0.1:8702.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
STATE=/tmp/bisuit-peers; mkdir -p $STATE

if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS bisuit"
mysql bisuit < "$ROOT/sql/BISuitPlatform.sql"
for host in localhost 127.0.0.1; do
  mysql -e "CREATE USER IF NOT EXISTS 'bisuit'@'$host' IDENTIFIED BY 'bisuit'; GRANT ALL PRIVILEGES ON *.* TO 'bisuit'@'$host' WITH GRANT OPTION;"
done
mysql -e "INSTALL SONAME 'ha_federatedx'" 2>/dev/null || true

if ! id bisuitsftp >/dev/null 2>&1; then
  useradd -m -s /bin/bash bisuitsftp && echo 'bisuitsftp:bisuitsftp' | chpasswd
fi
if ! [ -s $STATE/sshd.pid ] || ! kill -0 "$(cat $STATE/sshd.pid)" 2>/dev/null; then
  mkdir -p /run/sshd; ssh-keygen -A >/dev/null
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o PidFile=$STATE/sshd.pid
fi
# the node trusts an SFTP server only with the host key that its account's known_hosts holds
mkdir -p ~/.ssh; ssh-keygen -R '[127.0.0.1]:2222' >/dev/null 2>&1 || true
ssh-keyscan -p 2222 127.0.0.1 >> ~/.ssh/known_hosts 2>/dev/null

start_py() { # name, command...
  local name=$1; shift
  if ! [ -s $STATE/$name.pid ] || ! kill -0 "$(cat $STATE/$name.pid)" 2>/dev/null; then
    nohup "$@" >$STATE/$name.log 2>&1 </dev/null & echo $! > $STATE/$name.pid
  fi
}
start_py smtp python3 "$ROOT/stubs/smtp_peer.py" 2525 $STATE/mail
start_py wechat python3 "$ROOT/stubs/wechat_stub.py" 8701
start_py sharepoint python3 "$ROOT/stubs/sharepoint_stub.py" 8702 $STATE/sharepoint
sleep 1
