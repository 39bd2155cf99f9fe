#!/usr/bin/env bash
# Builds the solution and runs every test: the README's test command.
# It first starts a PostgreSQL server of its own on localhost:55432 (installing PostgreSQL where it
# is missing) and hands its connection string to the tests in CHARDB_TEST_POSTGRES.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
pgdata=/var/tmp/chardb-test-postgres
pgport=55432
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
init_pg() {
  rm -rf "$pgdata" && mkdir -p "$pgdata"
  [ "$(id -u)" != 0 ] || chown postgres "$pgdata"
  as_postgres "$pgbin/initdb" -D "$pgdata" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
}
# Only a server that answers is used. One still shutting down is waited for, lock files left behind
# (a machine restored from a snapshot) are cleared, and a data folder that will not start is made anew.
start_pg() {
  rm -f "$pgdata/postmaster.pid" "$pgdata/.s.PGSQL.$pgport.lock"
  as_postgres "$pgbin/pg_ctl" -D "$pgdata" -w -l "$pgdata/server.log" \
    -o "-p $pgport -c listen_addresses=localhost -c unix_socket_directories=$pgdata" start >/dev/null
}
if ! "$pgbin/pg_isready" -q -h "$pgdata" -p "$pgport"; then
  as_postgres "$pgbin/pg_ctl" -D "$pgdata" -m fast -w stop >/dev/null 2>&1 || true
  [ -f "$pgdata/PG_VERSION" ] || init_pg
  start_pg || { init_pg && start_pg; }
  trap 'as_postgres "$pgbin/pg_ctl" -D "$pgdata" -m fast -w stop >/dev/null' EXIT
fi
sql() { "$pgbin/psql" -h "$pgdata" -p "$pgport" -U postgres -d postgres -tAc "$1"; }
[ "$(sql "select 1 from pg_roles where rolname = 'chardb'")" = 1 ] || sql "create role chardb login password 'chardb'" >/dev/null
[ "$(sql "select 1 from pg_database where datname = 'chardb_test'")" = 1 ] || sql "create database chardb_test owner chardb" >/dev/null
export CHARDB_TEST_POSTGRES="Host=localhost;Port=$pgport;Username=chardb;Password=chardb;Database=chardb_test"
dotnet test ShardsServer.sln
