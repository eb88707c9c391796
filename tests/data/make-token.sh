#!/bin/sh
# Makes a SoftHSM2 token in folder $1 holding the private key $2 (PKCS#8 PEM), user PIN 1234.
# Prints the softhsm2.conf path; the PKCS#11 library is libsofthsm2.so.
set -e
dir=$1; key=$2
mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
softhsm2-util --init-token --free --label "Test Token" --so-pin 5678 --pin 1234 >/dev/null
softhsm2-util --import "$key" --token "Test Token" --label signer --id 01 --pin 1234 >/dev/null
echo "$dir/softhsm2.conf"
