# One command each: `make test` installs what is missing, builds and runs the tests; `make run`
# starts the game stand-in on the example world, then the program (under Xvfb without a display).
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
MONO_RUN = $(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1280x900x24") mono

.PHONY: deps build test run

deps:
	@for p in mono-devel libmono-system-windows-forms4.0-cil xvfb gcc; do dpkg -s $$p >/dev/null 2>&1 || missing="$$missing $$p"; done; \
	if [ -n "$$missing" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $$missing; fi

build: deps
	$(MAKE) -C stubs
	dotnet build -c Release src/ArkMemoryFinder.csproj
	dotnet build -c Release tests/ArkMemoryFinder.Tests/ArkMemoryFinder.Tests.csproj

test: build
	xvfb-run -a -s "-screen 0 1280x900x24" mono $(XUNIT) tests/ArkMemoryFinder.Tests/bin/Release/net48/ArkMemoryFinder.Tests.dll -noappdomain -parallel none

run: build
	stubs/bin/ShooterGame stubs/example-world.txt & game=$$!; \
	$(MONO_RUN) src/bin/Release/net48/ArkMemoryFinder.exe; kill $$game
