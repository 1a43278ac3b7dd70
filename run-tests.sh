#!/usr/bin/env bash
# Instala lo que falte, arranca Xvfb y el stand-in de SQL Server (14334), compila y corre las pruebas.
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null && command -v Xvfb >/dev/null ||
    { apt-get update && apt-get install -y mono-complete xvfb; }
dotnet build ElraRa.slnx
datos=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$datos"' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14334 "$datos/sql" \
    facturas=ElraRa/sql/facturas.sql maestra=ElraRa/sql/maestra.sql & pids+=($!)
Xvfb :43 -screen 0 1280x800x24 & pids+=($!)
export DISPLAY=:43
sleep 3
# Desde la carpeta temporal, para que lo que el menú registre al terminar no caiga en el repositorio.
raiz=$(pwd)
cd "$datos" && dotnet test "$raiz/tests/ElraRa.Tests/bin/Debug/net48/ElraRa.Tests.dll"
