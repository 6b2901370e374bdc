#!/usr/bin/env bash
# Builds every project and the solution package TelvanorOLAPCharts.wsp into out/.
#   bash build.sh          build only
#   bash build.sh test     build, then run every test under mono
#   bash build.sh setup    build, then start Setup.exe from out/setup (with the stand-in farm)
#   bash build.sh site     build, then serve the example SharePoint site on 127.0.0.1 (port: SITE_PORT, default 8088)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

dotnet build Telvanor.slnx -c Release -nologo -v q -clp:ErrorsOnly

# The solution package: a CAB file with the manifest, the feature, the chart assembly and its layouts files.
rm -rf out/wsp && mkdir -p out/wsp/LAYOUTS
cp -r 002_TelvanorWebPartSetup/package/. out/wsp/
cp 001_TelvanorSharePoint2010OLAPCharts/bin/Release/Telvanor.SharePoint2010.OLAPCharts.dll out/wsp/
cp -r 001_TelvanorSharePoint2010OLAPCharts/Layouts/DalteLor out/wsp/LAYOUTS/
(cd out/wsp && find . -type f ! -name '*.wsp' | sed 's|^\./||' | sort | xargs gcab -c TelvanorOLAPCharts.wsp)

setup_dir() {
  # A folder that holds Setup.exe, the package and the stand-in farm with its web application's web.config.
  local dir=$1
  mkdir -p "$dir"
  cp 002_TelvanorWebPartSetup/bin/Release/Setup.exe 002_TelvanorWebPartSetup/bin/Release/Microsoft.SharePoint.dll out/wsp/TelvanorOLAPCharts.wsp "$dir/"
  [ -f "$dir/farm.xml" ] || cp stubs/farm/farm.xml "$dir/"
  mkdir -p "$dir/C:/inetpub/wwwroot/wss/VirtualDirectories/8080"
  [ -f "$dir/C:/inetpub/wwwroot/wss/VirtualDirectories/8080/web.config" ] || cp stubs/farm/web.config "$dir/C:/inetpub/wwwroot/wss/VirtualDirectories/8080/"
  install -D -m 755 stubs/iis/appcmd.exe /inetsrv/appcmd.exe
}

case "${1:-}" in
  test)
    packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
    runner=$packages/xunit.runner.console/2.9.3/tools/net472
    set +e
    # The setup's install step is a window: without a display the tests run under Xvfb.
    xvfb=""; [ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
    $xvfb mono "$runner/xunit.console.exe" tests/bin/Release/Telvanor.Tests.dll -noshadow -parallel none | tee out/test.log
    status=${PIPESTATUS[0]}
    set -e
    totals=$(grep -E '^=== TEST EXECUTION SUMMARY|Total: ' out/test.log | tail -1)
    passed=$(echo "$totals" | sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p')
    read -r total errors failed skipped <<< "${passed:-0 1 0 0}"
    echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
    exit "$status"
    ;;
  setup)
    setup_dir out/setup
    cd out/setup
    if [ -n "${DISPLAY:-}" ]; then mono Setup.exe; else xvfb-run -a mono Setup.exe; fi
    ;;
  site)
    exec bash stubs/site/serve.sh
    ;;
esac
