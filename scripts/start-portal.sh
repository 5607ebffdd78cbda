#!/usr/bin/env bash
# Starts the portal on this machine: the setup (MariaDB, slapd, the SMTP catcher, the configuration),
# fastcgi-mono-server4 on 127.0.0.1:9000 and nginx on 127.0.0.1:8080 in front of it.
#   scripts/start-portal.sh         build if needed, start everything, print the address
#   scripts/start-portal.sh stop    stop everything
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN="$ROOT/run"
WEBROOT="$ROOT/001_LDAPAuth/src/LDAPAuth"
PORT=${PORTAL_PORT:-8080}

stop() {
  [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
  [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
  rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
}
if [ "${1:-}" = stop ]; then
  stop
  bash "$ROOT/scripts/setup.sh" stop
  exit 0
fi

stop
[ -f "$WEBROOT/bin/LDAPAuth.dll" ] || dotnet build "$WEBROOT" -v q -nologo
bash "$ROOT/scripts/setup.sh"
mkdir -p "$RUN/nginx"
export MONO_REGISTRY_PATH="$RUN/registry" MONO_IOMAP=all XDG_CONFIG_HOME="$RUN/xdg" O365_TENANT="$RUN/tenant.json"
(cd "$RUN" && exec fastcgi-mono-server4 /applications=/:"$WEBROOT" /socket=tcp:127.0.0.1:9000 /printlog=false) >"$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx;
  fastcgi_temp_path $RUN/nginx;
  client_max_body_size 10m;
  server {
    listen 127.0.0.1:$PORT;
    root $WEBROOT;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf"
for _ in $(seq 180); do [ "$(curl -s -o /dev/null -w "%{http_code}" "http://127.0.0.1:$PORT/Home/Login")" = 200 ] && break; sleep 1; done
echo "portal: http://127.0.0.1:$PORT/ (users), http://127.0.0.1:$PORT/AdminLogin (admin)"
