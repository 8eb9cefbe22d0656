#!/usr/bin/env bash
# Runs the game (or the command given, e.g. `./run.sh dotnet test tests`) from this folder.
# Where no DISPLAY is set it starts Xvfb for the run, with OpenAL's null sound output, a plain X
# visual (MonoGame asks for more multisampling than Xvfb's visuals offer), and SDL kept to X11 (it
# otherwise falls back to Wayland now and then when a game starts after another in one process).
set -u
cd "$(dirname "$0")"
[ $# -gt 0 ] || set -- dotnet run --project src
if [ -z "${DISPLAY:-}" ]; then
  DisplayFile=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1280x720x24 3>"$DisplayFile" 2>/dev/null &
  Xvfb=$!
  trap 'kill $Xvfb; rm -f "$DisplayFile"' EXIT
  while [ ! -s "$DisplayFile" ]; do sleep 0.1; done
  export DISPLAY=:$(cat "$DisplayFile")
  export ALSOFT_DRIVERS=null SDL_VIDEODRIVER=x11
  export SDL_VIDEO_X11_VISUALID=$(xdpyinfo | awk '/default visual id/{print $4}')
fi
"$@"
