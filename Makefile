# Builds the add-in, the stand-ins, the example host and the tests; runs the tests or the example.
BIN := $(CURDIR)/bin
NUGET := $(shell dotnet nuget locals global-packages -l 2>/dev/null | sed 's/^global-packages: //')
XUNIT := $(NUGET)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
PORT ?= 8899
export MONO_IOMAP := all
export LANG := C
export LC_ALL := C
SHELL := /bin/bash

.PHONY: all build native managed test run services stop-services clean

all: build

build: native managed $(BIN)/OUTLOOK $(BIN)/1033/UmOutlookStrings.dll

native:
	$(MAKE) -C stubs/native BIN=$(BIN)

managed:
	dotnet build tests/TelmeLix.Tests.csproj -nologo -v q
	dotnet build stubs/WebServices/WebServices.csproj -nologo -v q

# Outlook reads its language resources beside its own executable: a copy of the Mono runtime named OUTLOOK.
$(BIN)/OUTLOOK:
	mkdir -p $(BIN) && cp "$$(readlink -f "$$(command -v mono)")" $@

$(BIN)/1033/UmOutlookStrings.dll: example/1033/UmOutlookStrings.dll
	mkdir -p $(BIN)/1033 && cp $< $@

# The web services stand-in (an HTTPS proxy on 127.0.0.1) with its locally trusted certificate.
services: build
	bash stubs/WebServices/setup-ca.sh $(BIN)/certs
	-$(MAKE) stop-services
	mono $(BIN)/WebServices.exe --port $(PORT) --data stubs/WebServices/data --log $(BIN)/reports.log --pfx $(BIN)/certs/server.pfx > $(BIN)/services.out 2>&1 & echo $$! > $(BIN)/services.pid
	for i in $$(seq 50); do grep -q listening $(BIN)/services.out && break; sleep 0.2; done

stop-services:
	-[ -f $(BIN)/services.pid ] && kill $$(cat $(BIN)/services.pid) 2>/dev/null; rm -f $(BIN)/services.pid

test: build
	bash stubs/WebServices/setup-ca.sh $(BIN)/certs
	rm -rf $(BIN)/testhome && mkdir -p $(BIN)/testhome
	cd $(BIN) && HOME=$(BIN)/testhome xvfb-run -a -s "-screen 0 1280x1024x24" ./OUTLOOK $(XUNIT) TelmeLix.Tests.dll -noshadow -noappdomain -parallel none $(TESTARGS) | tee $(BIN)/test.out; status=$${PIPESTATUS[0]}; \
	sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' $(BIN)/test.out | \
	  while read t e f s; do echo "$$((t - e - f - s)) passed, $$((e + f)) failed, $$s skipped"; done; exit $$status

run: services
	$(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1280x1024x24") $(BIN)/OUTLOOK $(BIN)/Example.exe --config example/telmelix.ini --reports $(BIN)/reports.log $(if $(OPEN),--open "$(OPEN)"); $(MAKE) stop-services

clean:
	rm -rf bin */obj stubs/*/obj
