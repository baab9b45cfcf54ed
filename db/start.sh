#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster on localhost:54329, the stand-in for the Oracle server,
# with a fresh database "covenants" that holds stubs/oracle.sql and db/schema.sql.
# Installs Debian's postgresql package first when initdb is missing.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT=54329
DATA=/tmp/covenants-pg

bindir() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1; }
if [ ! -x "$(bindir)/initdb" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
BIN=$(bindir)

# PostgreSQL refuses to run as root: the cluster then belongs to the postgres user.
as_owner() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ -f "$DATA/postmaster.pid" ]; then
    as_owner "$BIN/pg_ctl" -D "$DATA" -m immediate stop >/dev/null || true
fi
rm -rf "$DATA"
mkdir -p "$DATA"
if [ "$(id -u)" = 0 ]; then chown postgres "$DATA"; fi
as_owner "$BIN/initdb" -D "$DATA" -U postgres -A trust -E UTF8 --no-locale >/dev/null
as_owner "$BIN/pg_ctl" -D "$DATA" -l "$DATA/server.log" -w \
    -o "-p $PORT -k /tmp -c listen_addresses=localhost" start >/dev/null

PSQL=("$BIN/psql" -h localhost -p "$PORT" -U postgres -q -v ON_ERROR_STOP=1)
"${PSQL[@]}" -d postgres -c "CREATE DATABASE covenants"
"${PSQL[@]}" -d covenants -f stubs/oracle.sql -f db/schema.sql
echo "PostgreSQL is up on localhost:$PORT, database covenants"
