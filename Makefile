# make: builds everything into bin/; make test: and runs the tests; make start PARAM=…: runs the example host (see README).
export MONO_IOMAP = all
export LD_LIBRARY_PATH = $(CURDIR)/bin
export MONO_PATH = $(CURDIR)/bin

build:
	mkdir -p bin
	gcc -shared -fPIC -o bin/libuser32.so stubs/user32/user32.c -lX11 -lpthread
	dotnet build tests

test: build
	mono $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe bin/HostExn.Tests.dll -parallel none -noshadow

start: build
	mono bin/HostDemo.exe '$(PARAM)'
