#!/usr/bin/env bash
# Posa a punt els substituts de Windows d'aquesta màquina (Debian, com a root):
#  - el gestor d'impressió (stubs/winspool) compilat a bin/libwinspool-cups.so i donat a Mono al
#    $HOME/.mono/config, de manera que el troben l'exe de bin/ i la còpia que s'instal·la;
#  - el DestroyIcon de user32, al mateix config: a Mono, l'HICON de Bitmap.GetHicon és una imatge de
#    GDI+, i l'allibera el GdipDisposeImage de libgdiplus (que torna 0 si va bé; el codi no ho llegeix);
#  - CUPS en marxa amb dues impressores: «tiquets» (en cru, socket://127.0.0.1:9100) i «a4»
#    (PostScript genèric, socket://127.0.0.1:9101, la predeterminada). Les impressores de debò
#    són el que escolti en aquests ports (p. ex. socat, vegeu el README).
set -e
cd "$(dirname "$0")/.."
mkdir -p bin "$HOME/.mono"
gcc -shared -fPIC -O2 -Wall -o bin/libwinspool-cups.so stubs/winspool/winspool.c -lcups
lib="$(pwd)/bin/libwinspool-cups.so"
cat > "$HOME/.mono/config" <<XML
<configuration>
  <dllmap dll="winspool.Drv" target="$lib"/>
  <dllmap dll="i:kernel32.dll"><dllentry dll="$lib" name="AttachConsole" target="AttachConsole"/></dllmap>
  <dllmap dll="i:user32.dll"><dllentry dll="libgdiplus.so.0" name="DestroyIcon" target="GdipDisposeImage"/></dllmap>
</configuration>
XML
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpadmin -p tiquets -E -v socket://127.0.0.1:9100 -o printer-error-policy=abort-job
lpadmin -p a4 -E -v socket://127.0.0.1:9101 -m drv:///sample.drv/generic.ppd -o printer-error-policy=abort-job -o PageSize=A4
lpadmin -d a4
