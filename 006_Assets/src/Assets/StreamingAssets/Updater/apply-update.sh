#!/bin/bash
# Installs a prepared ZenneLor update on macOS. UnityAppUpdateInstaller.StartMacHelper copies this file into
# the update's staging folder beside plan.sh and runs `bash apply-update.sh plan.sh` there as the app quits.
# plan.sh sets parent_pid, app_path (the installed .app), payload_app (the new one), version, staging_dir,
# result_path (what the next launch reads: "ok <version>" or "failed: <reason>") and log_path.
shopt -u sourcepath # the plan is the file in this folder, never one on PATH
source "$1"
exec >>"$log_path" 2>&1 # what happened, mv's and open's complaints included, goes to the log

log() { echo "$(date '+%F %T') $*"; }
finish() { echo "$1" >"$result_path"; log "$1"; }

log "Waiting for ZenneLor ($parent_pid) to quit."
while kill -0 "$parent_pid" 2>/dev/null; do sleep 0.2; done

# The installed app goes aside beside itself, so a failed move can put it back.
previous="$app_path.previous"
rm -rf "$previous"
if ! mv "$app_path" "$previous"; then
    finish "failed: ZenneLor couldn't move its installed version aside in $(dirname "$app_path")."
elif ! mv "$payload_app" "$app_path"; then
    rm -rf "$app_path"
    mv "$previous" "$app_path"
    finish "failed: ZenneLor couldn't move version $version into $(dirname "$app_path")."
else
    rm -rf "$previous"
    finish "ok $version"
fi

# ZenneLor starts again, updated or not: the next launch tells the player how it went.
log "Starting $app_path."
open "$app_path"
