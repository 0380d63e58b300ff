#!/usr/bin/env bash
# The test command: sets up what the tests need, then builds the solution and runs every test.
# Installs SoftHSM and PostgreSQL from Debian's packages when missing (needs root).
set -euo pipefail
cd "$(dirname "$0")"

# The certificate worker's PKCS#11 test reads a SoftHSM token.
if ! command -v softhsm2-util >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq softhsm2 >/dev/null
fi

# The mail test's stand-in SMTP server presents a certificate from a throwaway CA that only this run trusts.
certs=$(mktemp -d); trap 'rm -rf "$certs"' EXIT
eval "$(bash stubs/SmtpStandIn/make-test-certs.sh "$certs")"

# The register on PostgreSQL (007) is tested against a throwaway cluster from Debian's packages: a Unix
# socket in a temp folder only, password login, superuser pusula_super (the product's name). The code
# makes its own database and roles (PgBootstrap), so the tests get only the superuser connection, in
# BRAVIVO_TEST_PG. initdb refuses root, so the cluster runs as the postgres user.
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
pg_bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
pg_dir=$(mktemp -d)
pg_pw=$(od -An -tx1 -N24 /dev/urandom | tr -d ' \n')
printf '%s\n' "$pg_pw" > "$pg_dir/pw"
chown -R postgres: "$pg_dir"; chmod 755 "$pg_dir"; chmod 600 "$pg_dir/pw"
pg_cleanup() {
  runuser -u postgres -- "$pg_bin/pg_ctl" -D "$pg_dir/data" -m fast -w stop >/dev/null 2>&1 || true
  rm -rf "$pg_dir"
}
# Keeps whatever EXIT trap the script already set (the test CA's clean-up).
trap "pg_cleanup; $(trap -p EXIT | sed -E "s/^trap -- '(.*)' EXIT$/\1/")" EXIT
runuser -u postgres -- "$pg_bin/initdb" -D "$pg_dir/data" -U pusula_super --pwfile="$pg_dir/pw" \
  --auth=scram-sha-256 -E UTF8 --locale=C >/dev/null
runuser -u postgres -- "$pg_bin/pg_ctl" -D "$pg_dir/data" -l "$pg_dir/log" -w -t 60 \
  -o "-p 54329 -k $pg_dir -c listen_addresses=''" start >/dev/null || { cat "$pg_dir/log"; exit 1; }
PGPASSWORD=$pg_pw "$pg_bin/psql" -h "$pg_dir" -p 54329 -U pusula_super -d postgres -Atqc 'SELECT 1' >/dev/null
export BRAVIVO_TEST_PG="Host=$pg_dir;Port=54329;Username=pusula_super;Password=$pg_pw;Database=postgres"

dotnet build BraviVo.sln && dotnet test BraviVo.sln --no-build
