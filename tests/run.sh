#!/usr/bin/env bash
# Builds everything (plug-in, stand-ins, example host, tests) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build CalroVan.slnx -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
timeout 2400 xvfb-run -a mono "$runner" tests/CalroVan.Tests/bin/Debug/net48/CalroVan.Tests.dll -noshadow -noappdomain "$@"
