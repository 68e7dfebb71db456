#!/usr/bin/env bash
# Stand-in for the release server, which can't be had here. It builds, in a folder of its own,
# downloads/ with a package (a ustar TAR of client-pc-hades1/ holding the stand-in mhf.exe from
# Game.cs and a data file), release.json describing it and release.sig, then serves that folder on
# 127.0.0.1. The publisher's private key is not here, so nothing is signed: release.sig is a
# placeholder of the key's length (384 bytes), and the program rejects the manifest at its signature
# check, as it must.
# Usage: stubs/release-server.sh [PORT]   (PORT defaults to 58080)
set -euo pipefail
port=${1:-58080}
stubs=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d "${TMPDIR:-/tmp}/release-server.XXXXXX")
mkdir -p "$work/package/client-pc-hades1" "$work/downloads"
mcs -nologo -out:"$work/package/client-pc-hades1/mhf.exe" "$stubs/Game.cs"
echo "Dados de exemplo do pacote." > "$work/package/client-pc-hades1/dados.txt"
tar="$work/downloads/cybetix-stub.tar"
tar --format=ustar -C "$work/package" -cf "$tar" client-pc-hades1
files=$(tar -tvf "$tar" | grep -c '^-')
printf '{"schema":1,"version":"1.0.0-stub","archiveUrl":"http://127.0.0.1:%s/downloads/cybetix-stub.tar","archiveSize":%s,"archiveSha256":"%s","root":"client-pc-hades1","files":%s}' \
  "$port" "$(stat -c %s "$tar")" "$(sha256sum "$tar" | cut -d' ' -f1)" "$files" > "$work/downloads/release.json"
head -c 384 /dev/zero > "$work/downloads/release.sig"
echo "PUBLIC_DOWNLOADER_BOOTSTRAP=http://127.0.0.1:$port/downloads/release.json   (files in $work/downloads)"
cd "$work" && exec python3 -m http.server "$port" --bind 127.0.0.1
