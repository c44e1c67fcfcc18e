#!/usr/bin/env bash
# Stand-in for the hardware signing token (a device these machines lack): a SoftHSM2
# software token labelled "Test Token" (user PIN 1234) holding a signer key and its
# certificate, a CA certificate and a "Test Sub CA" certificate, in a fresh temporary
# folder. It then runs its arguments with the bridge's PKCS#11 module name pointing at
# SoftHSM2, e.g. `stubs/token.sh dotnet run --project src`.
# Needs Debian's softhsm2 and opensc packages.
set -euo pipefail
dir=$(mktemp -d)
cd "$dir"
module=/usr/lib/softhsm/libsofthsm2.so

mkdir tokens lib
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > softhsm2.conf
export SOFTHSM2_CONF=$dir/softhsm2.conf
softhsm2-util --init-token --free --label "Test Token" --so-pin 4321 --pin 1234 > /dev/null

openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 \
  -subj "/CN=Test Root CA" -addext "basicConstraints=critical,CA:TRUE" 2> /dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj "/CN=Test Signer" 2> /dev/null
openssl x509 -req -in signer.csr -CA ca.pem -CAkey ca.key -set_serial 0x1A2B3C4D5E6F -days 365 -out signer.pem 2> /dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout sub.key -out sub.csr -subj "/CN=Test Sub CA" 2> /dev/null
openssl x509 -req -in sub.csr -CA ca.pem -CAkey ca.key -set_serial 0x5C -days 365 -out sub.pem 2> /dev/null

softhsm2-util --import signer.key --token "Test Token" --label "Test Signer" --id 01 --pin 1234 > /dev/null
for cert in signer:01 ca:02 sub:03; do
  openssl x509 -in "${cert%:*}.pem" -outform DER -out "${cert%:*}.der"
  pkcs11-tool --module "$module" --token-label "Test Token" --login --pin 1234 \
    --write-object "${cert%:*}.der" --type cert --id "${cert#*:}" --label "${cert%:*}" > /dev/null 2>&1
done

# The bridge loads its module by a Windows path; a name without '/' is looked up on LD_LIBRARY_PATH.
ln -s "$module" 'lib/C:\Windows\System32\CryptoIDA_pkcs11.dll'
# Pkcs11Interop imports "libdl", which newer glibc ships only as libdl.so.2.
ln -s "$(dirname "$(ldd /bin/sh | awk '/libc\.so\.6/ {print $3}')")/libdl.so.2" lib/libdl.so
export LD_LIBRARY_PATH=$dir/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
cd - > /dev/null
exec "$@"
