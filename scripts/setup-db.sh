#!/usr/bin/env bash
# Sets up the local PostgreSQL server for Autorent: installs it when absent, starts the cluster,
# and creates when missing the role and database that src/AutorentWinForms/dbsettings.json names,
# the tests' own database beside it, and in each a schema demo_admin owned by the role.
# Run as root; safe to run again.
set -euo pipefail

role=demo_admin
password=autorent
databases=(autorent autorent_test)

if [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
cluster_status() { pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" { print $4 }'; }
[ -n "$(cluster_status)" ] || pg_createcluster "$version" main >/dev/null
[ "$(cluster_status)" = online ] || pg_ctlcluster "$version" main start

psql_admin() { runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -v role="$role" "$@"; }

psql_admin -v password="$password" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'role', :'password')
WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'role') \gexec
SQL
for db in "${databases[@]}"; do
  psql_admin -v db="$db" <<'SQL'
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'role')
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'db') \gexec
SQL
  psql_admin -d "$db" <<'SQL'
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS :"role" AUTHORIZATION :"role";
SQL
done
echo "PostgreSQL $version is running; databases ${databases[*]} are ready for role $role."
