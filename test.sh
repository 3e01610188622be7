#!/usr/bin/env bash
# Builds the program, the stand-in ICQ server, the example plug-in and the tests, then runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ICQChatManager.slnx -c Release -nologo -v quiet
cd tests/ICQChatManager.Tests/bin/Release
status=0
MONO_IOMAP=all timeout 1200 xvfb-run -a -s "-screen 0 1024x768x24" mono xunit.console.exe ICQChatManager.Tests.dll -noappdomain -xml results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
