#!/bin/bash
# Starts Twixplorer under Mono against the sample store: bash stubs/run.sh [--reset]
# (--reset copies the sample store over the writable copy again.)
set -e
cd "$(dirname "$0")/.."
dotnet build src/Twixplorer.csproj -v q -nologo

# IconCache reads HKCU\Control Panel\Desktop\WindowMetrics "Shell Icon Size"; Mono keeps HKCU here.
k="$HOME/.mono/registry/CurrentUser/control panel/desktop/windowmetrics"
[ -f "$k/values.xml" ] || { mkdir -p "$k" && printf '<values>\n<value name="Shell Icon Size"\ntype="string">32</value>\n</values>\n' > "$k/values.xml"; }

export TWITTERIZER_STORE="$HOME/.twixplorer/store.xml"
if [ "$1" = --reset ] || [ ! -f "$TWITTERIZER_STORE" ]; then
  mkdir -p "$(dirname "$TWITTERIZER_STORE")" && cp stubs/sample/store.xml "$TWITTERIZER_STORE"
fi

if [ -f stubs/web/WebStub.csproj ]; then
  dotnet build stubs/web/WebStub.csproj -v q -nologo
  PORT="${WEBSTUB_PORT:-8089}"
  mono stubs/web/bin/Debug/net48/WebStub.exe "$PORT" stubs/web/pages &
  web=$!
  trap 'kill $web 2>/dev/null' EXIT
  export http_proxy="http://127.0.0.1:$PORT/" no_proxy="localhost,127.0.0.1"
fi

mono --debug src/bin/Debug/net48/Twixplorer.exe
