#!/bin/bash
# Builds Stencil.exe and the stand-ins, then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
for lib in user32 shell32; do gcc -shared -fPIC -o /usr/local/lib/lib$lib.so stubs/native/$lib.c; done
ldconfig
install -m 755 stubs/windows/cmd.exe /usr/local/bin/cmd.exe
# The account the tests reach over SSH on 127.0.0.1.
id stenciltest >/dev/null 2>&1 || useradd -m -s /bin/bash -p '*' stenciltest
dotnet build Stencil.csproj
dotnet build tests/Stencil.Tests
export MONO_IOMAP=all
# The tests get a HOME of their own: Stencil writes its folders and the clients' configs there.
test_home=$(mktemp -d)
HOME=$test_home DOTNET_CLI_HOME=$HOME xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/Stencil.Tests --no-build
