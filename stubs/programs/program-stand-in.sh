#!/bin/sh
# Stand-in for the suite's programs that the extensions start (ioReader.exe, ProAction.exe,
# Properties.exe, LAPCP.exe, Finder.exe, Download.exe: links to this script): prints the name it was
# started under and each argument in brackets, on one line, and appends that line to the file named
# by STUB_LAUNCH_LOG where it is set.
line=$(basename "$0")
for arg in "$@"; do
	line="$line [$arg]"
done
echo "$line"
if [ -n "$STUB_LAUNCH_LOG" ]; then
	echo "$line" >> "$STUB_LAUNCH_LOG"
fi
