# Sourced by the other scripts: paths, environment and the services this project needs on this machine.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN="$ROOT/run"                      # state of a run: pids, logs, stand-ins' records (not tracked)
BIN="$ROOT/src/NetNetServiceExe/bin/Debug"
STANDINS="$ROOT/stubs/StandIns/bin/Debug/net10.0/StandIns.dll"
export MONO_IOMAP=all
export MONO_MESSAGING_PROVIDER=Mono.Messaging.RabbitMQ.RabbitMQMessagingProvider,Mono.Messaging.RabbitMQ
export MONO_EVENTLOG_TYPE="local:$RUN/eventlog"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
mkdir -p "$RUN/eventlog"

# Installs what is missing from Debian's packages.
ensure_packages() {
  local missing=0
  for t in mono xvfb-run rabbitmq-server pg_ctlcluster xauth; do command -v $t >/dev/null 2>&1 || missing=1; done
  [ -d /usr/lib/mono/gac/System.Messaging ] || missing=1
  if [ $missing = 1 ]; then
    apt-get update -q >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb xauth rabbitmq-server postgresql >/dev/null
  fi
}

# Starts PostgreSQL (and gives root a superuser role) and RabbitMQ when they are not running.
start_services() {
  local ver name
  read -r ver name < <(pg_lsclusters -h | head -1 | awk '{print $1, $2}')
  if [ -z "$ver" ]; then ver=$(ls /usr/lib/postgresql | sort -n | tail -1); pg_createcluster "$ver" main >/dev/null; name=main; fi
  pg_ctlcluster "$ver" "$name" status >/dev/null 2>&1 || { pg_ctlcluster "$ver" "$name" start; echo "$ver $name" > "$RUN/started-postgres"; }
  su postgres -c "psql -tAc \"select 1 from pg_roles where rolname='root'\"" | grep -q 1 ||
    su postgres -c "psql -qc 'create role root superuser login'"
  if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached >/dev/null 2>&1 || true
    touch "$RUN/started-rabbitmq"
    for i in $(seq 1 60); do rabbitmqctl -q status >/dev/null 2>&1 && break; sleep 1; done
  fi
}

# Stops what start_services started.
stop_services() {
  [ -f "$RUN/started-rabbitmq" ] && { rabbitmqctl -q stop >/dev/null 2>&1 || true; rm -f "$RUN/started-rabbitmq"; }
  [ -f "$RUN/started-postgres" ] && { pg_ctlcluster $(cat "$RUN/started-postgres") stop || true; rm -f "$RUN/started-postgres"; }
}

# Builds the program, the stand-ins and the tests.
build_all() {
  dotnet build -nologo -v q "$ROOT/stubs/StandIns/StandIns.csproj" &&
  dotnet build -nologo -v q "$ROOT/src/NetNetServiceExe/NetNetServiceExe.csproj" &&
  { [ ! -d "$ROOT/tests/NetNetServiceExe.Tests" ] || dotnet build -nologo -v q "$ROOT/tests/NetNetServiceExe.Tests/NetNetServiceExe.Tests.csproj"; }
}

# Starts one stand-in in the background: start_standin <mode> [options]; its output goes to run/<mode>.log.
start_standin() {
  local mode=$1; shift
  dotnet "$STANDINS" "$mode" "$@" > "$RUN/$mode.log" 2>&1 &
  echo $! > "$RUN/$mode.pid"
}

# Starts every stand-in with this machine's settings (the account books copied afresh into run/)
# and waits for their ports.
start_standins() {
  cp "$ROOT/stubs/StandIns/data/"*.txt "$RUN/"
  : > "$RUN/odin-packets.txt"
  start_standin sqlserver --port 14330
  start_standin odin --port 19001 --password odin123 --records "$RUN"
  start_standin axis --port 19002 --accounts "$RUN/axis-accounts.txt" --inquiry-code 310000 --hold-code 170000 --release-code 170001
  start_standin bob --port 19003 --accounts "$RUN/bob-accounts.txt" --templates "$ROOT/src/NetNetServiceExe/BOBFormatFiles"
  start_standin http --port 18080 --records "$RUN" --pgdp-users "$ROOT/stubs/StandIns/data/pgdp-users.txt" --cdsl-key CDSLPLEDGESHAREDKEY --cdsl-pledges "$ROOT/stubs/StandIns/data/cdsl-pledges.json" --bobdp-holdings "$RUN/bobdp-holdings.txt"
  start_standin smtp --port 2525 --folder "$RUN/mail"
  for p in 14330 19001 19002 19003 18080 2525; do
    for i in $(seq 1 100); do (echo > /dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.2; done
  done
}

# Stops the stand-ins this run started.
stop_standins() {
  for f in "$RUN"/*.pid; do [ -f "$f" ] && { kill "$(cat "$f")" 2>/dev/null || true; rm -f "$f"; }; done
}
