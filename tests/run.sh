#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under Mono in a virtual X display.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/ModbusSimulator.Tests -c Debug -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
# The serial test talks through a socat pseudo-terminal pair; stubs/ptymodem.c lets it open as a port.
shim=tests/ModbusSimulator.Tests/bin/ptymodem.so
cc -shared -fPIC -o "$shim" stubs/ptymodem.c -ldl
xvfb-run -a env LD_PRELOAD="$PWD/$shim" mono "$runner" tests/ModbusSimulator.Tests/bin/Debug/net48/ModbusSimulator.Tests.dll -parallel none "$@"
