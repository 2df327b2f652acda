#!/bin/bash
# One command on a clean checkout of a fresh machine: installs what is missing, starts the peers and the service node,
# builds and runs the tests.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PKGS="mono-complete mono-fastcgi-server4 nginx-light mariadb-server libgdiplus openssh-server curl"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PKGS
fi
# built before the node starts: a rebuild under a running node would reload its application, so a running one is ended
NODE=/tmp/bisuit-peers/fastcgi.pid
if [ -s $NODE ] && kill "$(cat $NODE)" 2>/dev/null; then
  while kill -0 "$(cat $NODE)" 2>/dev/null; do sleep 1; done
fi
dotnet build "$ROOT/tests/BISuit.Tests/BISuit.Tests.csproj" -v q -nologo
"$ROOT/run/start.sh"
dotnet test "$ROOT/tests/BISuit.Tests/BISuit.Tests.csproj" --no-build --logger "console;verbosity=normal" 2>&1 | tee /tmp/bisuit-test.log
STATUS=${PIPESTATUS[0]}
PASSED=$(grep -oP '^\s+Passed: \K\d+' /tmp/bisuit-test.log | tail -1); FAILED=$(grep -oP '^\s+Failed: \K\d+' /tmp/bisuit-test.log | tail -1)
echo "${PASSED:-0} passed, ${FAILED:-0} failed"
exit $STATUS
