#!/usr/bin/env bash
# Stand-in for the AsteriskWin32 installer: registers the install under
# HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall in Mono's
# registry store (MONO_REGISTRY_PATH, else /etc/mono/registry) and lays out the
# install's asterisk/etc/ folder with a short indications.conf.
# Usage: stubs/install-asteriskwin32.sh FOLDER
set -e
folder=$(realpath -m "${1:?usage: $0 FOLDER}")
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/windows/currentversion/uninstall/asteriskwin32"
mkdir -p "$key" "$folder/asterisk/etc"
cat > "$key/values.xml" <<XML
<values>
<value name="DisplayName"
type="string">AsteriskWin32 1.2</value>
<value name="InstallLocation"
type="string">$folder</value>
</values>
XML
cat > "$folder/asterisk/etc/indications.conf" <<'CONF'
[general]
country=us		; default location

[us]
description = United States / North America
ringcadence = 2000,4000
dial = 350+440

[uk]
description = United Kingdom
ringcadence = 400,200,400,2000
dial = 350+440

[de]
description = Germany
ringcadence = 1000,4000
dial = 425
CONF
echo "AsteriskWin32 stand-in installed in $folder"
