#!/usr/bin/env bash
# SnapMark on Linux: installs what is missing, builds, and runs the tests or the program with
# Mono under an X display (Xvfb with trayer as the system tray when DISPLAY is unset).
#   ./run.sh test    build everything and run the tests
#   ./run.sh start   build and start SnapMark
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

packages=(mono-complete xvfb xauth gcc libx11-dev libxtst-dev trayer xdotool)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# explorer.exe and the other stand-ins for Windows come first on PATH.
export PATH="$root/stubs:$PATH"
# Mono crashes in X input-method code on a Win key press; plain key lookup is enough here.
export MONO_WINFORMS_XIM_STYLE=disabled

display() {
  [ -n "${DISPLAY:-}" ] && return
  local n=99
  while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1920x1200x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb_pid=$!
  export DISPLAY=":$n"
  for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  trayer --edge bottom --align right --width 10 --height 24 >/dev/null 2>&1 &
  tray_pid=$!
  trap 'kill $tray_pid $xvfb_pid 2>/dev/null || true' EXIT
  sleep 1
}

case "${1:-start}" in
  test)
    dotnet build tests/SnapMark.Tests.csproj -nologo -v q
    runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    display
    # A home of its own, so settings, captures and Mono's registry start empty; Mono's file
    # dialogs open on its Desktop.
    home=$(mktemp -d); mkdir "$home/Desktop"
    HOME=$home timeout 2400 mono "$runner" tests/bin/Debug/net48/SnapMark.Tests.dll -parallel none -noshadow
    ;;
  start)
    dotnet build SnapMark.csproj -nologo -v q
    display
    mono bin/Debug/net48/SnapMark.exe "${@:2}"
    ;;
  *) echo "usage: $0 test|start [args]" >&2; exit 2 ;;
esac
