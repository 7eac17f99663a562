#!/usr/bin/env bash
# Builds InstallTool and runs it under Mono as the uninstaller would, each run on a throwaway
# HOME with its own Mono registry (see README). Ends with "N passed, M failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
exe=$PWD/src/bin/Release/net48/InstallTool.exe
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }

value='ClickShield Clipboard Supervisor'
run_key=software/microsoft/windows/currentversion/run
policy_key=software/microsoft/windows/currentversion/policies/explorer
# key DIR NAME=VALUE...: writes a Mono registry key with string values
key() {
  local dir=$1 v; shift; mkdir -p "$dir"
  { echo '<values>'; for v; do echo "<value name=\"${v%%=*}\" type=\"string\">${v#*=}</value>"; done
    echo '</values>'; } >"$dir/values.xml"
}
has() { grep -q "name=\"$2\"" "$1/values.xml"; }
# machine: a throwaway HOME with ClickShield installed for the current user and two profiles
machine() {
  home=$(mktemp -d -p "$tmp") reg=$home/registry
  key "$home/.mono/registry/CurrentUser/$run_key" "$value=C:\\ClickShield\\ClickShieldsupervisor.exe" "Other=keep"
  for sid in S-1-5-21-1-2-3-1001 S-1-5-21-1-2-3-1002 S-1-5-21-1-2-3-1001_Classes S-1-5-18; do
    key "$reg/Users/${sid,,}/$run_key" "$value=x"
    ln -s "${sid,,}" "$reg/Users/$sid"
  done
  key "$reg/LocalMachine/$policy_key" "NoRun=1" "NoDrives=4"
  mkdir "$home/.config\\ClickShield"
  touch "$home/.config\\ClickShield/ClickShieldCfg.ini" "$home/.config\\ClickShield/rules.txt" \
        "$home/.config\\ClickShield\\ClickShieldCfg.ini"
}
installtool() { HOME=$home MONO_REGISTRY_PATH=$reg env -u XDG_CONFIG_HOME mono "$exe" "$@"; }

# del on a machine with ClickShield
machine
cp "$(command -v sleep)" "$home/ClickShieldsupervisor"
"$home/ClickShieldsupervisor" 300 & supervisor=$!
out=$(installtool del); code=$?
{ kill "$supervisor"; wait "$supervisor"; } 2>/dev/null
check "del kills ClickShieldsupervisor" '[ $? = 137 ]'
check "del exits 0" '[ $code = 0 ]'
check "del tries all sixteen firewall rules and goes on" '[ "$(grep -c "^Error: " <<<"$out")" = 16 ]'
check "del removes the current user's autorun, keeps the rest" \
  '! has "$home/.mono/registry/CurrentUser/$run_key" "$value" && has "$home/.mono/registry/CurrentUser/$run_key" Other'
check "del removes the autorun of each S-1-5-21 profile" \
  '! has "$reg/Users/s-1-5-21-1-2-3-1001/$run_key" "$value" && ! has "$reg/Users/s-1-5-21-1-2-3-1002/$run_key" "$value"'
check "del keeps _Classes and S-1-5-18" \
  'has "$reg/Users/s-1-5-21-1-2-3-1001_classes/$run_key" "$value" && has "$reg/Users/s-1-5-18/$run_key" "$value"'
check "del removes NoRun, keeps the rest" \
  '! has "$reg/LocalMachine/$policy_key" NoRun && has "$reg/LocalMachine/$policy_key" NoDrives'
check "del removes ClickShieldCfg.ini and the ClickShield folder" \
  '[ ! -e "$home/.config\\ClickShield\\ClickShieldCfg.ini" ] && [ ! -e "$home/.config\\ClickShield" ]'

# no del: nothing touched
snapshot() { (cd "$home" && find . -type f -exec md5sum {} + | sort); }
machine
before=$(snapshot)
out=$(installtool); code=$?
check "without del nothing is printed or touched, exit 0" \
  '[ $code = 0 ] && [ -z "$out" ] && [ "$(snapshot)" = "$before" ]'

# del on a clean machine
home=$(mktemp -d -p "$tmp") reg=$home/registry
out=$(installtool del); code=$?
check "del on a clean machine reports the missing folder, exit 0" \
  '[ $code = 0 ] && grep -q "^Error: Could not find a part of the path .*ClickShield" <<<"$out"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
