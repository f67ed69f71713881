#!/usr/bin/env bash
# Runs the site (web root 001_std/src) on 127.0.0.1: the SQL Server stand-in, fastcgi-mono-server4
# (ASP.NET under Mono) and nginx in front of it, with the SMTP server and the commerce, SalesForce and web stand-ins.
#   tools/site.sh start   builds (skipped with SITE_BUILD=0), starts them, waits until nginx answers
#   tools/site.sh stop    stops what start started
# SITE_PORT (8080) is nginx's port, SITE_FCGI_PORT (9080) fastcgi's; pids, logs, the nginx config and
# the database go to SITE_RUN (/tmp/alronia-site). The stand-in's port is SITE_DB_PORT, by default the
# one the site's config names (configFiles/DataAccess.xml, SqlServerPort); AlroniaGlobal reads SITE_DB_PORT.
# Mail goes to an SMTP server (Debian's python3-aiosmtpd) on SITE_SMTP_PORT (2525), kept as files in $SITE_RUN/mail/new.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
run=${SITE_RUN:-/tmp/alronia-site}
port=${SITE_PORT:-8080}
fcgi=${SITE_FCGI_PORT:-9080}
dbport=${SITE_DB_PORT:-$(sed -n 's|.*<Macro name="SqlServerPort">\([0-9]*\)</Macro>.*|\1|p' 001_std/src/configFiles/DataAccess.xml)}
standin=stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe

waitfor() { # waitfor SECONDS COMMAND...: runs COMMAND until it succeeds
	local n=$(($1 * 5)); shift
	until "$@" >/dev/null 2>&1; do
		n=$((n - 1)); [ $n -gt 0 ] || return 1; sleep 0.2
	done
}

stop() {
	for p in nginx fastcgi commerce db smtp salesforce web; do
		if [ -f "$run/$p.pid" ]; then
			pid=$(cat "$run/$p.pid")
			kill "$pid" 2>/dev/null || true
			waitfor 20 bash -c "! kill -0 $pid" || true
			rm -f "$run/$p.pid"
		fi
	done
}

start() {
	stop
	if [ "${SITE_BUILD:-1}" != 0 ]; then
		flock /tmp/swafcore.lock dotnet build Alronia.slnx -nologo -v q -clp:ErrorsOnly
	fi
	[ -f "$standin" ] || flock /tmp/swafcore.lock dotnet build stubs/SqlServerStandIn/SqlServerStandIn.csproj -nologo -v q -clp:ErrorsOnly
	mkdir -p "$run/db" "$run/tmp"

	setsid mono "$standin" --port "$dbport" --data "$run/db" --init db/schema.sql --init db/seed.sql >"$run/db.log" 2>&1 &
	echo $! >"$run/db.pid"
	waitfor 60 grep -q "listening on" "$run/db.log" || { echo "SQL Server stand-in did not start, see $run/db.log" >&2; stop; exit 1; }

	smtp=${SITE_SMTP_PORT:-2525}
	setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:"$smtp" -c aiosmtpd.handlers.Mailbox "$run/mail" >"$run/smtp.log" 2>&1 &
	echo $! >"$run/smtp.pid"

	# The commerce stand-in (payment gateways, which decline, FedEx rates, geocoder, Amazon ECS) on SITE_COMMERCE_PORT,
	# by default the port configFiles/Commerce.xml names (CommercePort); AlroniaGlobal reads SITE_COMMERCE_PORT.
	# Its geocoder knows the places of stubs/CommerceStandIn/places.txt.
	export SITE_COMMERCE_PORT=${SITE_COMMERCE_PORT:-$(sed -n 's|.*<Macro name="CommercePort">\([0-9]*\)</Macro>.*|\1|p' 001_std/src/configFiles/Commerce.xml)}
	setsid mono stubs/CommerceStandIn/bin/Debug/net48/CommerceStandIn.exe "$SITE_COMMERCE_PORT" --places stubs/CommerceStandIn/places.txt >"$run/commerce.log" 2>&1 &
	echo $! >"$run/commerce.pid"
	waitfor 30 grep -q "listening" "$run/commerce.log" || { echo "commerce stand-in did not start, see $run/commerce.log" >&2; stop; exit 1; }

	# The SalesForce partner service (its stand-in knows the account SITE_SALESFORCE_USER, NAME:PASSWORD) and the
	# outside web sites (the web stand-in as the site's proxy; it hands maps.google.com, the geocoder, to the commerce stand-in).
	sfport=${SITE_SALESFORCE_PORT:-8089} webport=${SITE_WEB_PROXY_PORT:-8094}
	setsid mono stubs/SalesForceStandIn/bin/Debug/net48/SalesForceStandIn.exe "$sfport" "${SITE_SALESFORCE_USER:-alronia:alronia}" >"$run/salesforce.log" 2>&1 &
	echo $! >"$run/salesforce.pid"
	setsid mono stubs/WebStandIn/bin/Debug/net48/WebStandIn.exe --port "$webport" --data "$run/web" --forward maps.google.com=http://127.0.0.1:"${SITE_COMMERCE_PORT:-8091}" >"$run/web.log" 2>&1 &
	echo $! >"$run/web.pid"
	waitfor 60 grep -q "listening on" "$run/salesforce.log" && waitfor 60 grep -q "listening on" "$run/web.log" || { echo "stand-ins did not start, see $run/salesforce.log, $run/web.log" >&2; stop; exit 1; }

	# AlroniaGlobal names its config file with backslashes: MONO_IOMAP=all maps them. Its own TMPDIR keeps
	# ASP.NET's compiled pages apart from those of other sites running at the same time.
	SITE_DB_PORT=$dbport SALESFORCE_URL=http://127.0.0.1:$sfport/services/Soap/u/ http_proxy=http://127.0.0.1:$webport MONO_IOMAP=all MONO_OPTIONS=--debug TMPDIR="$run/tmp" setsid fastcgi-mono-server4 --applications=/:"$root/001_std/src" \
		--socket=tcp:127.0.0.1:"$fcgi" --logfile="$run/fastcgi.log" --loglevels=Standard >"$run/fastcgi.out" 2>&1 &
	echo $! >"$run/fastcgi.pid"

	cat >"$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
	access_log $run/nginx-access.log;
	client_body_temp_path $run/tmp/body;
	fastcgi_temp_path $run/tmp/fastcgi;
	proxy_temp_path $run/tmp/proxy;
	uwsgi_temp_path $run/tmp/uwsgi;
	scgi_temp_path $run/tmp/scgi;
	server {
		listen 127.0.0.1:$port;
		root $root/001_std/src;
		location ~* ^/(bin|configFiles|App_Data|GenBin)/ { return 404; }
		# The controls send their events to the handlers under /BaseCode/; here they stand in the site root.
		rewrite ^/BaseCode/(.*)\$ /\$1 last;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_read_timeout 300s;
			fastcgi_pass 127.0.0.1:$fcgi;
		}
	}
}
CONF
	nginx -p "$run" -c "$run/nginx.conf" -e "$run/nginx-error.log"
	waitfor 60 bash -c "exec 3<>/dev/tcp/127.0.0.1/$fcgi" || { echo "fastcgi-mono-server4 did not start, see $run/fastcgi.out" >&2; stop; exit 1; }
	echo "site on http://127.0.0.1:$port/ (logs in $run)"
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
