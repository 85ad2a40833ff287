#!/usr/bin/env bash
# Stand-in for Windows setup, which writes HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid once:
# stores a fresh GUID under that name in Mono's machine registry when the value is missing.
set -e
dir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography"
grep -qs 'name="MachineGuid"' "$dir/values.xml" && exit 0
mkdir -p "$dir"
echo "<values><value name=\"MachineGuid\" type=\"string\">$(cat /proc/sys/kernel/random/uuid)</value></values>" > "$dir/values.xml"
