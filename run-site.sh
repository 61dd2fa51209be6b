#!/usr/bin/env bash
# Starts the blog in its host: fastcgi-mono-server4 serving the web root behind nginx on 127.0.0.1.
# Usage: ./run-site.sh [stop]    (PORT, default 8080; the FastCGI port is PORT+1000;
# ROOT, default the repository's web root)
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=${ROOT:-$here/src/EC}
port=${PORT:-8080}
run="$here/.run/$port"
stop() {
    for pid in $(cat "$run"/*.pid 2>/dev/null); do kill "$pid" 2>/dev/null || true; done
    rm -f "$run"/*.pid
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
[ -f "$root/bin/EC.dll" ] || dotnet build "$root/EC.csproj" -nologo -v q
mkdir -p "$run"
sqlite3 "$root/App_Data/aspnetdb.sqlite" < "$root/App_Data/aspnetdb.sql"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.nginx-pid;
error_log $run/nginx-error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location /javascript/jquery/ { alias /usr/share/javascript/jquery/; }
        location /Content/ { }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$((port + 1000));
        }
    }
}
CONF
cd "$root"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$((port + 1000)) > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"
echo "http://127.0.0.1:$port/"
