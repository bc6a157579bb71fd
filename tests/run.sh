#!/bin/bash
# Builds the solution and runs every test under mono (call it under xvfb-run -a).
set -e
cd "$(dirname "$0")/.."
dotnet build PatchInstaller.slnx -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
export MSI_STANDIN_DIR="${MSI_STANDIN_DIR:-$(mktemp -d)}"
export TMPDIR="$(mktemp -d)"
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/torneTec.SetupGen.Tests.dll -noshadow "$@"
