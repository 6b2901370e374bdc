#!/usr/bin/env bash
# Lays out the example SharePoint site in out/site (site files, the library's layouts under
# _layouts/DalteLor, bin) and serves it with fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   serve.sh         start, print the address, serve until Ctrl-C
#   serve.sh start   start in the background;  serve.sh stop   stop it
# Port: SITE_PORT (default 8088). Run after build.sh (build.sh site does both).
set -euo pipefail
cd "$(dirname "$0")/../.."
root=$(pwd)
port=${SITE_PORT:-8088}
site=$root/out/site
run=$root/out/site-run

stop() {
  for p in nginx fastcgi; do
    [ -f "$run/$p.pid" ] && kill "$(cat "$run/$p.pid")" 2>/dev/null || true
    rm -f "$run/$p.pid"
  done
}

if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
mkdir -p "$site/bin" "$site/_layouts" "$site/App_Data" "$run"
cp stubs/site/web.config stubs/site/default.aspx "$site/"
[ -f "$site/App_Data/WebParts.xml" ] || cp stubs/site/App_Data/WebParts.xml "$site/App_Data/"
cp -r 001_TelvanorSharePoint2010OLAPCharts/bin/Release/. "$site/bin/"
cp -r 001_TelvanorSharePoint2010OLAPCharts/Layouts/DalteLor "$site/_layouts/"

cat > "$run/nginx.conf" <<CONF
daemon off;
user root;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
      fastcgi_pass unix:$run/fastcgi.sock;
    }
  }
}
CONF

rm -f "$run/fastcgi.sock"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.sock" > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" &
for i in $(seq 1 50); do [ -S "$run/fastcgi.sock" ] && break; sleep 0.2; done
echo "Example site: http://127.0.0.1:$port/default.aspx"
if [ "${1:-}" = start ]; then exit 0; fi
trap stop EXIT INT TERM
wait
