#!/usr/bin/env bash
# Prepares PostgreSQL, which stands in for the Oracle database: installs it if absent, starts it,
# creates the role sdmx (password sdmx) and the databases sdmx and sdmx_test, and loads
# db/schema.sql into both. Run as root; safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
until pg_isready -q -h localhost; do sleep 1; done

as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'sdmx'")" = 1 ] \
    || as_postgres -c "CREATE ROLE sdmx LOGIN PASSWORD 'sdmx'"
for db in sdmx sdmx_test; do
    [ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] \
        || as_postgres -c "CREATE DATABASE $db OWNER sdmx"
    PGPASSWORD=sdmx psql -h localhost -U sdmx -d "$db" -v ON_ERROR_STOP=1 -q -f "$here/schema.sql"
done
