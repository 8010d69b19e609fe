#!/usr/bin/env bash
# Starts Visual Navigator: creates the local secrets once, starts the SQL Server stand-in, runs the program on HTTPS.
set -euo pipefail
cd "$(dirname "$0")"
umask 077
mkdir -p .data/sql

# (1) Data-source encryption key, created once.
[ -s .data/encryption.key ] || openssl rand -base64 32 > .data/encryption.key
export DataSourceEncryption__Key="$(cat .data/encryption.key)"

# (2) HTTPS development certificate, trusted for .NET through OpenSSL's SSL_CERT_DIR, and a pfx of it for the stand-in.
export SSL_CERT_DIR="$HOME/.aspnet/dev-certs/trust:${SSL_CERT_DIR:-$(openssl version -d | sed 's/.*"\(.*\)"/\1/')/certs}"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet dev-certs https --check --trust >/dev/null 2>&1 || dotnet dev-certs https --trust || true
[ -s .data/devcert.pw ] || openssl rand -hex 16 > .data/devcert.pw
[ -s .data/devcert.pfx ] || dotnet dev-certs https -ep .data/devcert.pfx -p "$(cat .data/devcert.pw)" >/dev/null

# (3) SQL Server stand-in in its own process group, stopped when this script exits. Builds go to .data/build (no obj/ in the tree).
port=14333
if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo "port $port is already in use" >&2; exit 1; fi
sql_pid='' app_pid=''
trap '[ -z "$app_pid" ] || kill -- -"$app_pid" 2>/dev/null; [ -z "$sql_pid" ] || kill -- -"$sql_pid" 2>/dev/null; true' EXIT
trap 'exit 130' INT TERM
setsid dotnet run --project stubs/SqlServer --artifacts-path .data/build -- --port $port --data .data/sql --init VDDConfig=src/Database/VDDConfig.sql \
    --cert .data/devcert.pfx --cert-password "$(cat .data/devcert.pw)" &
sql_pid=$!
for _ in $(seq 600); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    kill -0 "$sql_pid" 2>/dev/null || { echo "the SQL Server stand-in exited" >&2; exit 1; }
    sleep 0.5
done
(exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "the SQL Server stand-in did not open port $port" >&2; exit 1; }

# (4) The program (its build also installs the npm packages into src/node_modules and copies them to wwwroot/lib).
export ASPNETCORE_ENVIRONMENT="${ASPNETCORE_ENVIRONMENT:-Development}"
setsid dotnet run --project src --artifacts-path .data/build -- --urls "${ASPNETCORE_URLS:-https://127.0.0.1:7443}" &
app_pid=$!
wait "$app_pid"
