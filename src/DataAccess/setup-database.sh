#!/bin/bash
# Creates the server's PostgreSQL role and database and loads the schema and start data (scdb.sql beside this script).
# The database is dropped first when it exists (connections to it are ended), so running it again starts afresh.
# Usage (as root or as the postgres OS user, with PostgreSQL running):
#     setup-database.sh DBNAME [ADMIN_PASSWORD]
# DBNAME: lower-case letters, digits and _ (scdb for the server, scdb_test for the tests).
# ADMIN_PASSWORD: the built-in Admin's first password; default "Admin@123".
# The role is scadmin with password scadmin: ScConnectionString in App.config names it (password encrypted).
set -euo pipefail

db="${1:?usage: $0 DBNAME [ADMIN_PASSWORD]}"
admin_password="${2:-Admin@123}"
role=scadmin
role_password=scadmin
schema="$(dirname "$0")/scdb.sql"

if [[ ! "$db" =~ ^[a-z_][a-z0-9_]*$ ]]; then
    echo "DBNAME must be lower-case letters, digits and _: $db" >&2
    exit 2
fi

pg() {
    if [ "$(id -un)" = postgres ]; then
        psql -X -q -v ON_ERROR_STOP=1 "$@"
    else
        runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"
    fi
}

pg -d postgres -v role="$role" -v pw="$role_password" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'role') WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'role') \gexec
ALTER ROLE :"role" LOGIN PASSWORD :'pw';
SQL
pg -d postgres -c "DROP DATABASE IF EXISTS $db WITH (FORCE)"
pg -d postgres -c "CREATE DATABASE $db OWNER $role ENCODING 'UTF8' TEMPLATE template0"
pg -d "$db" -c "CREATE EXTENSION IF NOT EXISTS pgcrypto"
{ echo "SET ROLE $role;"; cat "$schema"; } | pg -d "$db" -v admin_password="$admin_password"
echo "Database $db is ready (role $role)."
