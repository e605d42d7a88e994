#!/usr/bin/env bash
# Stand-in for the smart card: a SoftHSM2 token holding an RSA key and a self-signed certificate under one id.
# Usage: make-card.sh [label] [PIN] [certificate CN]; writes the token and its softhsm2.conf to stubs/card/token.
set -e
_label=${1:-InvoiceCard}
_pin=${2:-1234}
_cn=${3:-Invoice Signer}
_dir=$(cd "$(dirname "$0")" && pwd)/token
rm -rf "$_dir"
mkdir -p "$_dir/tokens"
printf 'directories.tokendir = %s\nobjectstore.backend = file\n' "$_dir/tokens" > "$_dir/softhsm2.conf"
export SOFTHSM2_CONF=$_dir/softhsm2.conf

openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$_cn" -keyout "$_dir/key.pem" -outform DER -out "$_dir/cert.der"
softhsm2-util --init-token --free --label "$_label" --so-pin "$_pin" --pin "$_pin"
softhsm2-util --import "$_dir/key.pem" --token "$_label" --label "$_cn" --id 01 --pin "$_pin"
pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label "$_label" --login --pin "$_pin" \
    --write-object "$_dir/cert.der" --type cert --id 01 --label "$_cn"
rm "$_dir/key.pem"
