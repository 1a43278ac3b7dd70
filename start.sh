#!/usr/bin/env bash
# Compila, arranca los stand-ins de stubs/ (SQL Server en 14333, API en 18080) y ElraRa bajo Mono
# en su propia carpeta de trabajo run/. Usa DISPLAY si existe; si no, su propio Xvfb con bandeja.
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null && command -v Xvfb >/dev/null && command -v trayer >/dev/null ||
    { apt-get update && apt-get install -y mono-complete xvfb trayer; }
dotnet build ElraRa.slnx
cp stubs/ElraRa.local.config ElraRa/bin/Debug/net48/
mkdir -p run
bash stubs/rutas-windows.sh run
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14333 run/sql \
    facturas=ElraRa/sql/facturas.sql maestra=ElraRa/sql/maestra.sql & pids+=($!)
dotnet stubs/Api/bin/Debug/net10.0/Api.dll 18080 run/api & pids+=($!)
if [ -z "$DISPLAY" ]; then
    Xvfb :42 -screen 0 1280x800x24 & pids+=($!)
    export DISPLAY=:42
    sleep 1
    trayer --edge top --align right --widthtype pixel --width 48 & pids+=($!)
fi
sleep 2
cd run && mono ../ElraRa/bin/Debug/net48/ElraRa.exe
