#!/usr/bin/env bash
# Builds the launcher and runs every test against the stand-in server (stubs/server.py) on
# 127.0.0.1:443, which answers for ralnodor.example and patch.ralnodor.example through /etc/hosts
# and a throwaway CA. Exits with the tests' code.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
pid=
trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null; rm -rf "$work"' EXIT

command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl; } || exit 1
dotnet build "$top/src" -nologo -v q || exit 1
dotnet restore "$top/tests" -nologo -v q || exit 1

cd "$work" && mkdir -p root config data
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Ralnodor test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.pem 2>/dev/null || exit 1
openssl req -newkey rsa:2048 -nodes -subj "/CN=ralnodor.example" \
    -keyout server.key -out server.csr 2>/dev/null || exit 1
printf 'subjectAltName=DNS:ralnodor.example,DNS:*.ralnodor.example\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 2 \
    -extfile server.ext -out server.pem 2>/dev/null || exit 1
cat /etc/ssl/certs/ca-certificates.crt ca.pem > bundle.pem

hosts='127.0.0.1 ralnodor.example patch.ralnodor.example'
grep -qxF "$hosts" /etc/hosts || echo "$hosts" >> /etc/hosts

python3 "$top/stubs/server.py" "$work/root" --cert server.pem --key server.key 2> server.log &
pid=$!
for _ in $(seq 50); do
    (: < /dev/tcp/127.0.0.1/443) 2>/dev/null && break
    sleep 0.2
done

SSL_CERT_FILE="$work/bundle.pem" RALNODOR_STUB_ROOT="$work/root" \
XDG_CONFIG_HOME="$work/config" XDG_DATA_HOME="$work/data" \
    dotnet test "$top/tests" --no-restore -nologo 2>&1 | tee "$work/test.log"
code=${PIPESTATUS[0]}
[ "$code" = 0 ] || tail -n 40 server.log
# The plain closing line that CI reads.
passed=$(grep -oE 'Passed: +[0-9]+' "$work/test.log" | grep -oE '[0-9]+' | tail -n 1)
failed=$(grep -oE 'Failed: +[0-9]+' "$work/test.log" | grep -oE '[0-9]+' | tail -n 1)
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$code"
