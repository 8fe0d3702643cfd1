#!/bin/sh
# Serves the stand-in afterburner setup (stubs/AfterburnerSetup) to the window, in place of the vendor's
# download: zips the built stand-in, writes its 127.0.0.1 URL, SHA-256 and size into the built
# EvvaTix.exe.config, and serves the zip. Run from the repository root after the build; PORT may be given.
set -e
port=${1:-8765}
dir=$(mktemp -d)
zip=$dir/MSIAfterburnerSetup.zip
python3 -m zipfile -c "$zip" stubs/AfterburnerSetup/bin/Debug/net48/AfterburnerSetup.exe
sed -i -e "s|\"AfterburnerDownloadUrl\" value=\"[^\"]*\"|\"AfterburnerDownloadUrl\" value=\"http://127.0.0.1:$port/MSIAfterburnerSetup.zip\"|" \
  -e "s|\"AfterburnerSha256\" value=\"[^\"]*\"|\"AfterburnerSha256\" value=\"$(sha256sum "$zip" | cut -d' ' -f1)\"|" \
  -e "s|\"AfterburnerMinimumBytes\" value=\"[^\"]*\"|\"AfterburnerMinimumBytes\" value=\"$(stat -c %s "$zip")\"|" \
  src/EvvaTix/bin/Debug/net48/EvvaTix.exe.config
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir" "$port"
