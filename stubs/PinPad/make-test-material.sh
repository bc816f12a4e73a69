#!/bin/sh
# PinPad stand-in helper: writes fresh random security material for a local run (no key is kept in the repo):
# GardeLix.dll.config (appSettings DatoFijo/LlaveDerecha) beside GardeLix.dll, and the stand-in's settings JSON.
# usage: make-test-material.sh <folder holding GardeLix.dll> <stand-in settings file>
set -e
hex() { od -An -N8 -tx1 /dev/urandom | tr -d ' \n' | tr a-f A-F; }
FIXED=$(hex); RIGHT=$(hex)
cat > "$1/GardeLix.dll.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="DatoFijo" value="$FIXED" />
    <add key="LlaveDerecha" value="$RIGHT" />
  </appSettings>
</configuration>
XML
printf '{ "fixedData": "%s", "rightKey": "%s" }\n' "$FIXED" "$RIGHT" > "$2"
