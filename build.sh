#!/bin/bash
# Builds NetBench, its tests and the dnsapi stand-in (Debug: the site is the local stand-in).
#   ./build.sh         build only
#   ./build.sh test    build, then run every test inside the lab (stubs/lab.sh); ends "N passed, N failed"
#   ./build.sh start   build, then start NetBench inside the lab under Xvfb (display :77)
# The lab needs root.
set -eu
cd "$(dirname "$0")"
top=$PWD
out=src/bin/Debug/net48

gcc -shared -fPIC -O2 -Wall -o stubs/dnsapi/libdnsapi.so stubs/dnsapi/dnsapi.c -lresolv
dotnet build -nologo -v q -clp:ErrorsOnly tests/NetBench.Tests.csproj
cp stubs/dnsapi/libdnsapi.so "$out/"
cp stubs/dnsapi/libdnsapi.so tests/bin/Debug/net48/

case "${1-}" in
test)
    # A fresh data folder, so the trial, settings and licence state start clean.
    data=$(mktemp -d)
    trap 'rm -rf "$data"' EXIT
    runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
    set +e
    XDG_CONFIG_HOME=$data stubs/lab.sh -x mono "$runner" tests/bin/Debug/net48/NetBench.Tests.dll -noshadow \
        -xml "$data/results.xml"
    rc=$?
    set -e
    total=$(grep -o 'total="[0-9]*"' "$data/results.xml" | head -1 | tr -dc 0-9)
    failed=$(grep -o 'failed="[0-9]*"' "$data/results.xml" | head -1 | tr -dc 0-9)
    errors=$(grep -o 'errors="[0-9]*"' "$data/results.xml" | head -1 | tr -dc 0-9)
    skipped=$(grep -o 'skipped="[0-9]*"' "$data/results.xml" | head -1 | tr -dc 0-9)
    echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
    exit $rc
    ;;
start)
    # Inside the lab, NetBench pings its gateway and scans its subnet without leaving the machine.
    exec stubs/lab.sh -x env MONO_IOMAP=all mono "$top/$out/NetBench.exe"
    ;;
esac
