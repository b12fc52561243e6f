# Builds the COM runtime stand-in, the server, the client stand-in and the tests, and runs the tests.
NATIVES = $(foreach n,ole32 oleaut32 user32 kernel32,stubs/bin/lib$(n).so)
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin

test: build
	dotnet test tests

build: $(NATIVES)
	dotnet build stubs/Client

stubs/bin/lib%.so: stubs/comrt.c
	mkdir -p stubs/bin
	gcc -Wall -O2 -shared -fPIC -o $@ $< -lpthread

run: build
	mono src/bin/Debug/net48/3DML.exe

client: build
	mono stubs/Client/bin/Debug/net48/Client.exe $(CLASS) $(SCRIPT)

.PHONY: test build run client
