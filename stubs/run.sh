#!/bin/bash
# Starts the stand-in website with the tool pages: stubs/run.sh PORT [SITE_DIR]
# Builds the tools, lays the site out in SITE_DIR (a new temporary folder when it is omitted) and
# serves it on 127.0.0.1:PORT with Debian's apache2 and mod_mono in the foreground until stopped.
set -e
PORT=${1:?usage: stubs/run.sh PORT [SITE_DIR]}
SITE=$(realpath -m "${2:-$(mktemp -d)}")
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$(mktemp -d)

dotnet build "$ROOT/src/Uniform.Sitecore.Tools" -o "$SITE/bin" --nologo -v q
mkdir -p "$SITE/Tools"
cp -r "$ROOT/stubs/website/." "$SITE/"
cp "$ROOT"/src/sitecore/Tools/*.aspx "$SITE/Tools/"
chown -R www-data:www-data "$SITE" "$RUN"

cat > "$RUN/httpd.conf" <<CONF
LoadModule mpm_prefork_module /usr/lib/apache2/modules/mod_mpm_prefork.so
LoadModule authz_core_module /usr/lib/apache2/modules/mod_authz_core.so
LoadModule mono_module /usr/lib/apache2/modules/mod_mono.so
ServerName 127.0.0.1
Listen 127.0.0.1:$PORT
User www-data
Group www-data
PidFile $RUN/httpd.pid
DefaultRuntimeDir $RUN
ErrorLog /dev/stderr
DocumentRoot $SITE
MonoServerPath default /usr/bin/mod-mono-server4
MonoApplications default "/:$SITE"
MonoUnixSocket default $RUN/mod_mono
# Mono restarts the site when bin/ changes, aborting the request; RemoveTools deletes DLLs mid-request.
MonoSetEnv default UNIFORM_API_TOKEN=$UNIFORM_API_TOKEN;MONO_MANAGED_WATCHER=disabled
<Location />
  SetHandler mono
</Location>
CONF

echo "Site folder: $SITE"
echo "URL: http://127.0.0.1:$PORT/Tools/"
# Apache stops its whole process group when it stops, so it gets a session of its own.
# Mono's server can outlive it, so it is stopped by its socket's name.
setsid apache2 -DFOREGROUND -f "$RUN/httpd.conf" &
trap "kill $!; wait $!; pkill -f '$RUN/mod_mono'; exit" TERM INT
wait
