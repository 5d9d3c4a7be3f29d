#!/bin/bash
# Instala lo que falta, compila y corre las pruebas de MelteRen bajo Mono, con Xvfb, un servidor
# FTP (pyftpdlib), el sustituto de S3 (stubs/s3) y PostgreSQL levantados solo para la corrida.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-devel xvfb python3-pyftpdlib postgresql; do
    dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
command -v npm >/dev/null || missing="$missing npm"
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
[ -d stubs/s3/node_modules ] || (cd stubs/s3 && npm ci --no-audit --no-fund)

work=$(mktemp -d)
mkdir "$work/ftp" "$work/s3"
pids=""
pg_started=""
trap 'kill $pids 2>/dev/null; [ -z "$pg_started" ] || pg_ctlcluster $pg_started stop; rm -rf "$work"' EXIT
export DISPLAY=:97
Xvfb $DISPLAY -screen 0 1024x768x24 >/dev/null 2>&1 & pids="$pids $!"
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2123 -w -u respaldo -P clave -d "$work/ftp" >/dev/null 2>&1 & pids="$pids $!"
node stubs/s3/server.js 4571 "$work/s3" & pids="$pids $!"

# PostgreSQL: levanta el cluster si esta detenido y crea la base y el usuario de prueba
read -r version cluster port status _ < <(pg_lsclusters -h | head -1)
if [ "$status" != online ]; then
    pg_ctlcluster "$version" "$cluster" start
    pg_started="$version $cluster"
fi
su postgres -c "psql -q -p $port -v ON_ERROR_STOP=1 -v password=clave" <<'SQL'
SET client_min_messages = warning;
DROP DATABASE IF EXISTS melteren_prueba;
DROP ROLE IF EXISTS melteren;
CREATE ROLE melteren LOGIN PASSWORD :'password';
CREATE DATABASE melteren_prueba OWNER melteren;
SQL

export MONO_IOMAP=all AWS_ENDPOINT_URL_S3=http://127.0.0.1:4571
export MELTEREN_FTP=127.0.0.1:2123 MELTEREN_FTP_ROOT="$work/ftp" MELTEREN_S3_DIR="$work/s3"
export MELTEREN_DB="melteren_prueba|127.0.0.1|$port|melteren|clave"
sleep 1
dotnet test tests/MelteRen.Tests
