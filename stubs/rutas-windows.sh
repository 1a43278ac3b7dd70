#!/usr/bin/env bash
# Ajuste de plataforma, no un stand-in: bajo Mono en Linux, "C:\PeldarexDTE\Offline\X" es el nombre
# de una carpeta dentro de la carpeta de trabajo, pero Uri.LocalPath entrega esa misma ruta como
# C:/PeldarexDTE/Offline/X. Se crean las carpetas C:/PeldarexDTE/Offline/X y cada nombre literal
# queda como enlace a la suya, para que ambas formas lleguen al mismo lugar.
#   bash stubs/rutas-windows.sh <carpeta de trabajo>
set -e
cd "$1"
for c in "" 0_Pendientes 1_EnProceso 4_Json 5_JsonAlmacen 6_JsonAlmacenErrores 7_Cajas \
         8_JsonCajasAlmacenErrores 9_JsonCajasAlmacenOk Log Estado; do
    real="C:/PeldarexDTE/Offline/$c"
    literal='C:\PeldarexDTE\Offline'${c:+\\$c}
    mkdir -p "$real"
    if [ ! -L "$literal" ]; then
        [ -d "$literal" ] && cp -a "$literal/." "$real/" && rm -rf "$literal"
        ln -s "$real" "$literal"
    fi
done
