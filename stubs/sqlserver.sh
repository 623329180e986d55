#!/usr/bin/env bash
# Stand-in for the SQL Server that SynchroExecute syncs: a local PostgreSQL with the login, the
# two databases that src/data.xml names, and on each the scope synchro (its schema and one
# table). Running it again does no harm.
set -e
dpkg -s postgresql >/dev/null 2>&1 || { apt-get update && apt-get install -y postgresql; }
pg_isready -q || rm -f /run/postgresql/.s.PGSQL.5432.lock # stale after a reboot
service postgresql start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE synchro LOGIN PASSWORD ''synchro''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'synchro')\gexec
SELECT 'CREATE DATABASE ' || d || ' OWNER synchro' FROM unnest(ARRAY['synchro_server', 'synchro_client']) d WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = d)\gexec
SQL
for database in synchro_server synchro_client; do
  PGPASSWORD=synchro psql -h localhost -U synchro -d $database -q -v ON_ERROR_STOP=1 -c 'CREATE SCHEMA IF NOT EXISTS synchro; CREATE TABLE IF NOT EXISTS synchro.items (id int PRIMARY KEY, name text UNIQUE)'
done
