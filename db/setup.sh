#!/usr/bin/env bash
# Sets up the PostgreSQL database that stands in for SQL Server: installs PostgreSQL where it is
# missing, starts it on 127.0.0.1, creates the user and database that src/App.config names and
# applies the directory script with the company templates. Safe to run again.
# Usage: db/setup.sh [path/to/App.config]
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
CONFIG="${1:-$ROOT/src/App.config}"
SCRIPTS="$ROOT/src/SqlScripts"

setting() {
    sed -n "s/.*<add key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$CONFIG" | head -n 1
}
decoded() {
    setting "$1" | base64 -d
}

DB_HOST="$(decoded DBServerName)"
DB_USER="$(decoded DBUserName)"
DB_PASS="$(decoded DBPassword)"
DB_NAME="$(setting DBName)"
DB_PORT="${PGPORT:-5432}"

as_root() {
    if [ "$(id -u)" -eq 0 ]; then "$@"; else sudo "$@"; fi
}
as_postgres() {
    if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi
}

# 1. PostgreSQL installed
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
    as_root apt-get update
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PG_VERSION="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"

# 2. A cluster running on 127.0.0.1
if ! pg_lsclusters -h | awk -v v="$PG_VERSION" '$1 == v && $2 == "main"' | grep -q .; then
    as_root pg_createcluster "$PG_VERSION" main -p "$DB_PORT"
fi
if ! pg_lsclusters -h | awk -v v="$PG_VERSION" '$1 == v && $2 == "main" { print $4 }' | grep -q online; then
    as_root pg_ctlcluster "$PG_VERSION" main start -- -o "-c listen_addresses=$DB_HOST"
fi
for _ in $(seq 1 30); do
    pg_isready -q -h "$DB_HOST" -p "$DB_PORT" && break
    sleep 1
done
pg_isready -h "$DB_HOST" -p "$DB_PORT"

# 3. The user and the database
as_postgres psql -q -v ON_ERROR_STOP=1 -p "$DB_PORT" -d postgres \
    -v user="$DB_USER" -v pass="$DB_PASS" -v db="$DB_NAME" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'user', :'pass')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
SELECT format('ALTER ROLE %I LOGIN PASSWORD %L', :'user', :'pass') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'user')
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'db') \gexec
SQL

# 4. The directory (DB_Directory, MASTER) and the company templates
export PGPASSWORD="$DB_PASS"
psql -q -v ON_ERROR_STOP=1 -h "$DB_HOST" -p "$DB_PORT" -U "$DB_USER" -d "$DB_NAME" -f "$SCRIPTS/DB_Directory.sql"
psql -q -v ON_ERROR_STOP=1 -h "$DB_HOST" -p "$DB_PORT" -U "$DB_USER" -d "$DB_NAME" \
    -v meta="$(cat "$SCRIPTS/Templates/DocumentMetadata.sql")" \
    -v content="$(cat "$SCRIPTS/Templates/Content.sql")" <<'SQL'
INSERT INTO "MASTER"."SchemaTemplate" ("Name", "Script") VALUES ('DocumentMetadata', :'meta'), ('Content', :'content')
ON CONFLICT ("Name") DO UPDATE SET "Script" = EXCLUDED."Script";
SQL
echo "PostgreSQL $PG_VERSION on $DB_HOST:$DB_PORT, database $DB_NAME, user $DB_USER: ready"
