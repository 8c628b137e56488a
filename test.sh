#!/usr/bin/env bash
# Builds both programs and runs all the tests, as root: installs PostgreSQL and MariaDB when missing,
# starts them and makes the login and database that the tests use.
set -e
cd "$(dirname "$0")"
if ! command -v pg_ctlcluster > /dev/null || ! command -v mariadb > /dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql mariadb-server
fi
# A lock file left by a server that no longer answers would stop it from starting.
pg_isready -q || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; service postgresql start; }
service mariadb start
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
mariadb -e "CREATE DATABASE IF NOT EXISTS sqlrunner; CREATE USER IF NOT EXISTS 'sqlrunner'@'localhost' IDENTIFIED BY 'sqlrunner'; GRANT ALL ON sqlrunner.* TO 'sqlrunner'@'localhost'"
dotnet test tests
