#!/usr/bin/env bash
# Stand-in for the Smart Hub update server: builds the stand-in installer, writes desktop-updates.json with
# its real SHA-256 and serves both on 127.0.0.1. Usage: serve.sh [version] [port]
set -euo pipefail
version=${1:-9.9.9}
port=${2:-8602}
here=$(cd "$(dirname "$0")" && pwd)
www=$here/bin/www
installer=Smart-Hub-$version-Setup.exe
dotnet build "$here/Setup.csproj" -nologo -v q -o "$here/bin/out"
mkdir -p "$www"
cp "$here/bin/out/Setup.exe" "$www/$installer"
sha256=$(sha256sum "$www/$installer" | cut -d' ' -f1)
printf '{"windows":{"version":"%s","url":"http://127.0.0.1:%s/%s","sha256":"%s"}}\n' \
  "$version" "$port" "$installer" "$sha256" > "$www/desktop-updates.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
