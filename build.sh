#!/bin/bash
# Compila todas las partes (net48) y pasa todas las pruebas bajo Mono; deja el resultado en TestResults.xml.
set -e
cd "$(dirname "$0")"
dotnet build All.slnx -c Release -nologo -v q
dlls=$(ls tests/*/bin/Release/net48/*.Tests.dll 2>/dev/null || true)
[ -z "$dlls" ] && { echo "sin pruebas"; exit 0; }
nuget=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono --debug "$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" $dlls -noshadow -parallel none -nocolor -xml TestResults.xml
