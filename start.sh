#!/usr/bin/env bash
# Starts the site: fastcgi-mono-server4 behind nginx, both on 127.0.0.1; stops both when it ends.
# PORT (default 8080) is nginx's port; FASTCGI_PORT (default 9000) the Mono server's.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
site="$here/Site"
port="${PORT:-8080}"
fcgi="${FASTCGI_PORT:-9000}"
tmp=$(mktemp -d)
mkdir -p /tmp/backend-mail
cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
  access_log $tmp/access.log;
  client_body_temp_path $tmp/body;
  fastcgi_temp_path $tmp/fastcgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      index Default.aspx;
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi &
mono_pid=$!
nginx -c "$tmp/nginx.conf" &
nginx_pid=$!
trap 'kill $nginx_pid $mono_pid 2>/dev/null; rm -rf "$tmp"' EXIT INT TERM
echo "Serving $site on http://127.0.0.1:$port/"
wait -n $mono_pid $nginx_pid
