#!/usr/bin/env bash
# Serves example/ on http://127.0.0.1:$PORT/ (default 8080): builds the web part, puts it into the
# site's bin/, and runs Mono's FastCGI server behind nginx until stopped (Ctrl-C).
set -eu
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
dotnet build src/TelvoTor.csproj -c Release -v q -nologo
mkdir -p example/bin
cp src/bin/Release/net48/TelvoTor.dll src/bin/Release/net48/Microsoft.SharePoint.dll example/bin/
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:$PORT;
    root $PWD/example;
    location / {
      index Default.aspx;
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$PWD/example" /socket=tcp:127.0.0.1:$FCGI_PORT &
fcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $web $fcgi 2>/dev/null; wait; rm -rf "$run"' EXIT INT TERM
echo "Serving http://127.0.0.1:$PORT/Default.aspx (edit mode: ?edit=1)"
wait
