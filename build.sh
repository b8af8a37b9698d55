#!/bin/sh
# Builds launcher.exe and the stand-ins into bin/payload/, then setup.exe, which embeds that folder
# as payload.zip, into bin/.
set -e
cd "$(dirname "$0")"
rm -rf bin/payload
dotnet build launcher -c Release -o bin/payload
dotnet build stubs -c Release -o bin/python
mkdir -p bin/payload/python
cp bin/python/python.exe bin/payload/python/python.exe
cp bin/python/python.exe bin/payload/python/pythonw.exe
cp stubs/main.py bin/payload/
cc -shared -fPIC -o bin/libuser32.so stubs/win32.c
dotnet build setup -c Release -o bin
