#!/usr/bin/env bash
# Builds everything and runs all tests, with the update stand-ins (stubs/UpdateServer) that the update tests ask.
set -uo pipefail
cd "$(dirname "$0")/.."

dotnet build SymeVel.sln -v q -nologo || exit 1

# The update stand-in (stubs/UpdateServer) for the update tests: one offers a newer version, one the app's own
# version, each with a fake package made here. The tests read SYMEVEL_TEST_NEWER_URL / SYMEVEL_TEST_CURRENT_URL;
# .NET reads SSL_CERT_FILE only from the process environment, so the stand-ins' certificates are trusted from here.
stubdir=$(mktemp -d)
stubpids=()
stop_stubs() { for pid in "${stubpids[@]}"; do kill "$pid" 2>/dev/null; done; rm -rf "$stubdir"; }
trap stop_stubs EXIT
app_version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' SymeVel.App/SymeVel.App.csproj | head -1)
for name in newer current company; do
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
  version=$([ "$name" = newer ] && echo 99.0.0 || echo "${app_version:-1.0.0}")
  mkdir -p "$stubdir/$name/theme"
  head -c 200000 /dev/urandom > "$stubdir/$name/symevel_${version}_amd64.deb"
  dotnet stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll --folder "$stubdir/$name" --version "$version" \
    --port "$port" --cert "$stubdir/$name.pem" > "$stubdir/$name.log" 2>&1 &
  stubpids+=($!)
  for _ in $(seq 120); do
    [ -s "$stubdir/$name.pem" ] && (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.5
  done
  [ -s "$stubdir/$name.pem" ] || { echo "Update-Stand-in ($name) startet nicht:"; cat "$stubdir/$name.log"; exit 1; }
  cat "$stubdir/$name.pem" >> "$stubdir/trust.pem"
  export "SYMEVEL_TEST_${name^^}_URL=https://127.0.0.1:$port/download/latest.json"
done
export SSL_CERT_FILE="$stubdir/trust.pem"

dotnet test SymeVel.sln --no-build -nologo --filter "Build!=Company"
status=$?

# The company theme feed only works in a company build: the tests are built once more as one (configuration
# Company, its own bin/obj) with the third stand-in as the feed, and run its theme-feed test.
export SYMEVEL_TEST_COMPANY_FOLDER="$stubdir/company"
dotnet test tests/SymeVel.Tests.csproj -c Company -v q -nologo --filter "Build=Company" \
  -p:PeldevioCompanyId=testfirma -p:PeldevioCompanyFeed="${SYMEVEL_TEST_COMPANY_URL%download/latest.json}" || status=1
exit $status
