#!/usr/bin/env bash
# Stand-in for deploying the solution package: lays each part's Layouts/ and Features/ into the
# hive (SP_HIVE) and, with "web", builds the web root (SP_FARM/web) that the web host serves.
set -euo pipefail
source "$(dirname "$0")/settings.sh"
layouts="$SP_HIVE/TEMPLATE/LAYOUTS"
features="$SP_HIVE/TEMPLATE/FEATURES"
rm -rf "$layouts" "$features"
mkdir -p "$layouts" "$features"
for dir in "$root/stubs/SharePoint/Layouts" "$root/001_GalvaTroNintex/src/Layouts" "$root/002_GalvaTroProductLicensing/src/Layouts" \
           "$root/005_GalvaTro/src/SharePoint/Licensing/Layouts"; do
  [ -d "$dir" ] && cp -r "$dir/." "$layouts/"
done
[ -d "$root/001_GalvaTroNintex/src/Features" ] && cp -r "$root/001_GalvaTroNintex/src/Features/." "$features/"
find "$SP_HIVE" -name '*.cs' -delete

if [ "${1:-}" = web ]; then
  # One web root (and one fastcgi server) per group of pages: the older (004) pages under
  # /_layouts/, the newer (005) ones under /_layouts/15/DOLicensing/, the rest (001, 002).
  # 003's LicenseManager and the page classes of 004 and 005 share names, so each server loads
  # and compiles against its own part only.
  web="$SP_FARM/web"
  rm -rf "$web"
  mkdir -p "$web/main/bin" "$web/main/_layouts" "$web/2010/bin" "$web/2010/_layouts" "$web/2013/bin" "$web/2013/_layouts"
  cp -r "$root/004_GalvaTro/src/SharePoint/Licensing/Layouts/." "$web/2010/_layouts/"
  find "$web" -name '*.cs' -delete
  ln -s "$layouts" "$web/main/_layouts/15"
  ln -s "$layouts" "$web/2013/_layouts/15"
  cp "$bin"/*.dll "$bin"/*.so "$web/main/bin/"
  rm "$web/main/bin/"GalvaTro.SharePoint.Licensing*.dll
  for v in 2010 2013; do
    cp "$bin/Microsoft.SharePoint.dll" "$bin/GalvaTro.SharePoint.Licensing.dll" "$bin/GalvaTro.SharePoint.Licensing.Pages$v.dll" "$web/$v/bin/"
    sed "s/PAGES_ASSEMBLY/GalvaTro.SharePoint.Licensing.Pages$v/" "$root/stubs/webhost/web.pages.config" > "$web/$v/web.config"
  done
  cp "$root/stubs/webhost/web.config" "$web/main/"
fi
