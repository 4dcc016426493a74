#!/usr/bin/env bash
# Drops and recreates the four PostgreSQL databases that stand behind the SQL Server stand-in
# (webadmin, paymentgateway, dpgateway, odin) and loads db/<Name>.sql into each.
# Connection: psql's own environment (PGHOST, PGPORT, PGUSER, PGPASSWORD). PGHOST defaults to
# the local socket /var/run/postgresql (run as OS user root, which has a superuser role).
# PSQL_OPTS adds options to every psql call; PGMAINTDB names the database used to drop and
# create (default postgres). Open connections to the four databases are closed (FORCE).
set -euo pipefail

cd "$(dirname "$0")"
export PGHOST="${PGHOST:-/var/run/postgresql}"
strMaintDb="${PGMAINTDB:-postgres}"
read -r -a aPsqlOpts <<< "${PSQL_OPTS:-}"

run_psql() {
    psql -X -v ON_ERROR_STOP=1 -q "${aPsqlOpts[@]}" "$@"
}

for strPair in webadmin:WebAdmin paymentgateway:PaymentGateway dpgateway:DPGateway odin:ODIN; do
    strDb="${strPair%%:*}"
    strFile="${strPair#*:}.sql"
    run_psql -d "$strMaintDb" \
        -c "SET client_min_messages = warning" \
        -c "DROP DATABASE IF EXISTS $strDb WITH (FORCE)" \
        -c "CREATE DATABASE $strDb ENCODING 'UTF8' TEMPLATE template0"
    run_psql -d "$strDb" -f "$strFile"
    echo "$strDb: created from db/$strFile"
done
