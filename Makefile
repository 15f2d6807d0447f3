# `make` builds the two programs and the stand-ins; `make test` also runs the tests.
all:
	mkdir -p stubs/bin
	gcc -shared -fPIC -Wall -O2 -o stubs/bin/libkernel32.so stubs/kernel32.c
	cp stubs/bin/libkernel32.so stubs/bin/libMpr.dll.so
	dotnet build BackEnd.slnx

test: all
	dotnet test tests

.PHONY: all test
