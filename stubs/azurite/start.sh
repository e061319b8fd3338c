#!/bin/bash
# Starts Azurite, the Azure storage emulator, standing in for Azure blob storage at
# https://<account>.blob.core.windows.net: a hosts entry points that name at this machine, and a
# self-signed certificate for it is made and trusted by Mono. Run as root. "start.sh stop" stops it.
set -e
cd "$(dirname "$0")"
. ./account.env
HOST=$ACCOUNT.blob.core.windows.net
mkdir -p run
if [ "$1" = stop ]; then
    [ -f run/pid ] || exit 0
    pid=$(cat run/pid) && rm run/pid && kill $pid
    while kill -0 $pid 2>/dev/null; do sleep 0.2; done
    exit 0
fi
[ -x node_modules/.bin/azurite-blob ] || npm install --no-audit --no-fund
CERTS=/etc/ssl/azurite-stand-in # made once a machine: Mono would take an earlier certificate of the same name
if [ ! -f $CERTS/cert.pem ]; then
    mkdir -p $CERTS
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$HOST" -addext "subjectAltName=DNS:$HOST" \
        -keyout $CERTS/key.pem -out $CERTS/cert.pem
    rm -f ~/.config/.mono/new-certs/Trust/$(openssl x509 -in $CERTS/cert.pem -noout -subject_hash).0
    for old in ~/.config/.mono/certs/Trust/*.cer; do
        openssl x509 -inform der -in "$old" -noout -subject 2>/dev/null | grep -q "CN = $HOST\$" && rm "$old"
    done
fi
cert-sync --user $CERTS/cert.pem > /dev/null
grep -q " $HOST\$" /etc/hosts || echo "127.0.0.1 $HOST" >> /etc/hosts
AZURITE_ACCOUNTS="$ACCOUNT:$KEY" node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 443 \
    --cert $CERTS/cert.pem --key $CERTS/key.pem --loose --location run/data > run/azurite.log 2>&1 &
echo $! > run/pid
for i in {1..100}; do (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0; sleep 0.2; done
cat run/azurite.log
exit 1
