# Builds, tests and starts the SDN calibration tool (see README.md).
APP_TESTS = tests/SDN_CALIBRATION1.Tests

.PHONY: test run

build/ptyshim.so: stubs/ptyshim.c
	mkdir -p build
	gcc -shared -fPIC -o $@ $< -ldl

test: build/ptyshim.so
	dotnet build $(APP_TESTS)
	gcc -shared -fPIC -o $(APP_TESTS)/bin/Debug/net48/libuser32.so stubs/user32.c
	LD_PRELOAD=$(CURDIR)/build/ptyshim.so xvfb-run -a dotnet test $(APP_TESTS) --no-build

run:
	stubs/start
