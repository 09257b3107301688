# make test: builds the tool, its stand-ins and the tests, and runs the tests.
# make run:  builds, then starts the tool with its stand-ins (see README.md).
PORT ?= 18080
export TEMP ?= /tmp/DtwsNetDiagnotor
export MONO_IOMAP := all
XVFB := xvfb-run -a -s "-screen 0 1024x768x24"

build:
	mkdir -p $(TEMP)
	xbuild /nologo /verbosity:quiet /p:Configuration=Release DtwsNetDiagnotor.sln
	gcc -shared -fPIC -I/usr/include/iniparser -o bin/Release/libkernel32.so stubs/kernel32.c -liniparser

test: build
	$(XVFB) mono bin/Release/DtwsNetDiagnotor.Tests.exe

run: build
	python3 stubs/server.py $(PORT) $(TEMP)/uploads > $(TEMP)/server.port & server=$$!; \
	while [ ! -s $(TEMP)/server.port ] && kill -0 $$server; do sleep 0.1; done; \
	PATH="$(CURDIR)/stubs:$$PATH" http_proxy=http://127.0.0.1:$(PORT) \
		$(if $(DISPLAY),,$(XVFB)) mono bin/Release/DtwsNetDiagnotor.exe; \
	kill $$server

.PHONY: build test run
