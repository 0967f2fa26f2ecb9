#!/bin/sh
# Lays out the build's output folder ($1) as the tool's install folder on a non-Windows machine,
# with the stand-ins of this folder for the parts that are not here (see README.md).
set -e
out=$1
stubs=$(dirname "$0")
mkdir -p "$out/win32" "$out/win64"
cc -shared -fPIC -o "$out/win32/ynpagent.dll" "$stubs/ynpagent.c"
cc -shared -fPIC -DAGENT_64 -o "$out/win64/ynpagent.dll" "$stubs/ynpagent.c"
cc -o "$out/windows\\system32\\regsvr32.exe" "$stubs/regsvr32.c" -ldl
cp "$out/windows\\system32\\regsvr32.exe" "$out/windows\\syswow64\\regsvr32.exe"
cp "$stubs/MonitoringServer.exe" "$out/MonitoringServer.exe"
cp "$out/TordaZaTools" "$out/TordaZaTools.exe"
