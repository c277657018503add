# Builds the installer and the stand-ins into bin/ with Mono's mcs.
all: bin/DBInstall.dll bin/InstallUtil.exe bin/SqlServer.exe bin/MetaBase.xml

bin:
	mkdir -p bin

bin/System.DirectoryServices.dll: stubs/DirectoryServices.cs | bin
	mcs -target:library -out:$@ -r:System.Xml $<

bin/DBInstall.dll: src/InstallDb.cs bin/System.DirectoryServices.dll
	mcs -target:library -out:$@ -r:System.Configuration.Install -r:bin/System.DirectoryServices.dll -r:System.Windows.Forms -r:System.Data -r:System.Xml $<

bin/InstallUtil.exe: stubs/InstallUtil.cs | bin
	mcs -out:$@ -r:System.Configuration.Install $<

bin/SqlServer.exe: stubs/SqlServer.cs | bin
	mcs -out:$@ $<

bin/MetaBase.xml: stubs/MetaBase.xml | bin
	cp $< $@

test: all
	bash tests/run

.PHONY: all test
