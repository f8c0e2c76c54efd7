#!/usr/bin/env bash
# Remakes the test binaries with Debian's clang and lld:
# hello.exe and hello.pdb carry types and line numbers; public.pdb is linked from an object
# built without -g, so it holds neither.
set -euo pipefail
cd "$(dirname "$0")"
clang --target=x86_64-pc-windows-msvc -g -gcodeview -c hello.c -o hello.obj
lld-link /debug /entry:start /subsystem:console /nodefaultlib hello.obj /out:hello.exe /pdb:hello.pdb
clang --target=x86_64-pc-windows-msvc -c hello.c -o public.obj
lld-link /debug /entry:start /subsystem:console /nodefaultlib public.obj /out:public.exe /pdb:public.pdb
rm -f hello.obj public.obj public.exe
