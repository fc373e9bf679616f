#!/usr/bin/env bash
# Stand-in for the modelling tool's repository: installs and starts PostgreSQL, unixODBC and the PostgreSQL ODBC
# driver from Debian's packages, loads t_snapshot.sql into the database eatest (anew on every run) and writes the
# DSN postgresql-eatest to /etc/odbc.ini.
set -e
here=$(dirname "$(readlink -f "$0")")
if ! dpkg -s postgresql unixodbc odbc-postgresql >/dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql unixodbc odbc-postgresql
fi
service postgresql start
cd /tmp
su postgres -c "psql -q -v ON_ERROR_STOP=1 -c \"SET client_min_messages = warning\" -c \"DROP DATABASE IF EXISTS eatest\" -c \"DROP ROLE IF EXISTS eatest\" -c \"CREATE ROLE eatest LOGIN PASSWORD 'eatest'\" -c \"CREATE DATABASE eatest OWNER eatest\""
PGPASSWORD=eatest psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U eatest -d eatest -f "$here/t_snapshot.sql"
cat > /etc/odbc.ini <<INI
[postgresql-eatest]
Driver = PostgreSQL Unicode
Servername = 127.0.0.1
Port = 5432
Database = eatest
Username = eatest
Password = eatest
INI
