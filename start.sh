#!/bin/bash
# Compila MelteRen y lo abre en la pantalla del usuario, con el sustituto de S3 (stubs/s3) levantado.
set -e
cd "$(dirname "$0")"
[ -d stubs/s3/node_modules ] || (cd stubs/s3 && npm ci --no-audit --no-fund)
dotnet build src -v q -nologo
mkdir -p stubs/s3/data
node stubs/s3/server.js 4569 stubs/s3/data & trap "kill $!" EXIT
MONO_IOMAP=all AWS_ENDPOINT_URL_S3=http://127.0.0.1:4569 mono src/bin/Debug/net48/MelteRen.exe
