#!/bin/bash
# Stand-in for the client installers of the server's client package (setup.exe, mbae-setup.exe), which the server
# reads the package's versions from (file version) before it tests or installs a remote computer: builds both as tiny
# programs (Mono's mcs) whose file version is the package's version, the first line of ClientVersion.txt there.
# Usage: client-package.sh PACKAGE_TEMPLATE_FOLDER   (the server's "<exe folder>\PackageTemplate")
set -euo pipefail
folder="${1:?usage: $0 PACKAGE_TEMPLATE_FOLDER}"
version="$(head -n 1 "$folder/ClientVersion.txt" | tr -d '\r')"
source="$(mktemp --suffix=.cs)"
trap 'rm -f "$source"' EXIT
printf '[assembly: System.Reflection.AssemblyFileVersion("%s")]\nclass Setup { static void Main() { } }\n' "$version" > "$source"
for program in setup.exe mbae-setup.exe; do
    mcs -nologo -out:"$folder/$program" "$source"
done
echo "Client installers of version $version are in $folder."
