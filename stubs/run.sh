#!/usr/bin/env bash
# Sets up the stand-ins of stubs/ (the SoftHSM2 card, the backend systems), runs the command it is given
# from the project's folder, and stops the backend afterwards.
set -e
cd "$(dirname "$0")/.."
if ! command -v softhsm2-util >/dev/null || ! command -v pkcs11-tool >/dev/null; then
    apt-get update && apt-get install -y softhsm2 opensc
fi
[ -f stubs/card/token/softhsm2.conf ] || bash stubs/card/make-card.sh
export SOFTHSM2_CONF=$PWD/stubs/card/token/softhsm2.conf

dotnet build stubs/Backend -o stubs/Backend/out
dotnet stubs/Backend/out/Backend.dll --urls http://127.0.0.1:5100 --User signer --Password secret --Logging:LogLevel:Default Warning &
_backend=$!
trap 'kill $_backend' EXIT
for _i in $(seq 100); do
    (: > /dev/tcp/127.0.0.1/5100) 2>/dev/null && break
    sleep 0.2
done

set +e
"$@"
