#!/bin/bash
# Starts the service slave node: peers, build, fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx on 127.0.0.1:8080.
# Open http://127.0.0.1:8080/Default.aspx to register the services; the WCF endpoint is /ServiceAdapter.svc.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
WEB="$ROOT/src/PrilaNor.BISuit.Slave"
STATE=/tmp/bisuit-peers; mkdir -p $STATE
"$ROOT/run/peers.sh"
dotnet build "$WEB/BISuit.Service.ServiceHosting.csproj" -v q -nologo

cat > $STATE/nginx.conf <<CONF
pid $STATE/nginx.pid;
error_log $STATE/nginx-error.log;
events {}
http {
  access_log off;
  client_max_body_size 100m;
  server {
    listen 127.0.0.1:8080;
    root $WEB;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      fastcgi_index Default.aspx;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
if ! [ -s $STATE/fastcgi.pid ] || ! kill -0 "$(cat $STATE/fastcgi.pid)" 2>/dev/null; then
  (cd "$WEB" && exec nohup fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:9000 >$STATE/fastcgi.log 2>&1 </dev/null) &
  echo $! > $STATE/fastcgi.pid
fi
if ! [ -s $STATE/nginx.pid ] || ! kill -0 "$(cat $STATE/nginx.pid)" 2>/dev/null; then
  nginx -c $STATE/nginx.conf
fi
for i in $(seq 1 60); do curl -sf -o /dev/null http://127.0.0.1:8080/ServiceAdapter.svc && break; sleep 1; done
echo "BISuit service node on http://127.0.0.1:8080/Default.aspx"
