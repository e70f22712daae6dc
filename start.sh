#!/usr/bin/env bash
# Starts two players on this machine in a tmux session "platina": the room directory stand-in, then
# a host (Alice) and a guest (Bob), each an example game with the plug-in loaded; each plug-in opens
# its companion in a tmux window of its own.
set -euo pipefail
cd "$(dirname "$0")"
source certs.sh
dotnet build PlatinaMultiplayer.slnx -v q -nologo
env=(-e TUNNEL_CERT="$TUNNEL_CERT" -e TUNNEL_KEY="$TUNNEL_KEY" -e SSL_CERT_FILE="$SSL_CERT_FILE")
for player in Alice Bob; do
  mkdir -p "run/$player/BepInEx/PlatinaMultiplayer"
  echo "http://127.0.0.1:8787" > "run/$player/BepInEx/PlatinaMultiplayer/room-directory.txt"
done
tmux new-session -d -s platina -n directory "${env[@]}" "dotnet stubs/RoomDirectory/bin/Debug/net10.0/RoomDirectory.dll 8787"
for player in Alice Bob; do
  tmux new-window -t platina -n "$player" "${env[@]}" "dotnet example/bin/Debug/net10.0/PlatinaMultiplayer.Example.dll run/$player $player"
done
[ -t 1 ] && exec tmux attach -t platina || echo "started: tmux attach -t platina"
