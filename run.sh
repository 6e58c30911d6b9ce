#!/usr/bin/env bash
# One entry point: ./run.sh test | app | synccenter [args]
#   test        install what is missing (PostgreSQL), build the solution and run every test
#   app         start the desktop app (under Xvfb when there is no display)
#   synccenter  start Sync Center (pass --init-db to run its setup mode)
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
PGDB=${ELRATRO_PG_DB:-elratro}
PGUSER_NAME=${ELRATRO_PG_USER:-elratro}
PGPASS=${ELRATRO_PG_PASSWORD:-elratro}
export ELRATRO_PG_CONNECTION="Host=127.0.0.1;Port=5432;Database=$PGDB;Username=$PGUSER_NAME;Password=$PGPASS"

apt_install() {
  if [ "$(id -u)" = 0 ]; then apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null
  else sudo apt-get update -qq >/dev/null && sudo DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null; fi
}

postgres_up() {
  ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || apt_install postgresql
  # pg_dump / pg_restore for the backups (they come with postgresql; postgresql-client where only the server is elsewhere)
  command -v pg_dump >/dev/null 2>&1 || ls /usr/lib/postgresql/*/bin/pg_dump >/dev/null 2>&1 || apt_install postgresql-client
  if ! pg_isready -h 127.0.0.1 -p 5432 -q 2>/dev/null; then
    local ver; ver=$(ls /etc/postgresql 2>/dev/null | sort -V | tail -1)
    [ -n "$ver" ] || { pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -1)" main; ver=$(ls /etc/postgresql | sort -V | tail -1); }
    pg_ctlcluster "$ver" main start || true
    for _ in $(seq 1 30); do pg_isready -h 127.0.0.1 -p 5432 -q && break; sleep 1; done
  fi
  su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='$PGUSER_NAME'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE $PGUSER_NAME LOGIN SUPERUSER PASSWORD '$PGPASS'\""
  su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='$PGDB'\"" | grep -q 1 \
    || su postgres -c "createdb -O $PGUSER_NAME $PGDB"
}

case "${1:-test}" in
  test)
    postgres_up
    dotnet build ElraTro.sln -c Release -nologo -clp:ErrorsOnly
    log=$(mktemp); rc=0
    dotnet test ElraTro.sln -c Release --no-build -nologo 2>&1 | tee "$log" || rc=$?
    # one closing line over all test projects
    grep -oE "Failed: +[0-9]+, Passed: +[0-9]+" "$log" | awk -F'[:,]' '{f+=$2; p+=$4} END {printf "%d passed, %d failed\n", p, f}'
    rm -f "$log"; exit "$rc"
    ;;
  synccenter|app)
    postgres_up
    export Database__Provider=PostgreSQL ConnectionStrings__DefaultConnection="$ELRATRO_PG_CONNECTION"
    export ELRATRO_LICENSE_SERVER=${ELRATRO_LICENSE_SERVER:-http://127.0.0.1:5099}
    export ELRATRO_PRINTER_OUTPUT=${ELRATRO_PRINTER_OUTPUT:-/tmp/elratro-printer.bin}
    if [ "$1" = synccenter ]; then proj=012_ElraTroDesktopSyncCenter/ElraTro.Desktop.SyncCenter.csproj
    else proj=004_ElraTroDesktopApp/ElraTro.Desktop.App.csproj
      dotnet run --project stubs/LicenseServer -- --urls "$ELRATRO_LICENSE_SERVER" >/tmp/elratro-license-server.log 2>&1 &
    fi
    shift
    if [ -z "${DISPLAY:-}" ]; then
      command -v xvfb-run >/dev/null 2>&1 || apt_install xvfb xauth
      exec xvfb-run -a dotnet run --project "$proj" -- "$@"
    fi
    exec dotnet run --project "$proj" -- "$@"
    ;;
  *) echo "usage: ./run.sh test|app|synccenter" >&2; exit 2 ;;
esac
