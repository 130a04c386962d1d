#!/usr/bin/env bash
# Runs the built tests (dotnet build ImmersiveExplorer.sln -c Release) under Mono with xunit's console runner.
cd "$(dirname "$0")"
export MONO_IOMAP=all
exec xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  bin/Release/net48/Tests.dll -noshadow "$@"
