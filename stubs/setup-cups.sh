#!/bin/sh
# Stand-in setup for the installed-printer list: starts the real CUPS scheduler when it is not
# running and adds the queue StubPrinter, which PrinterSettings.InstalledPrinters lists under Mono.
# The printing itself goes to the stand-in library libwinprint.so, not to this queue.
set -e
running()
{
    LC_ALL=C lpstat -r 2>/dev/null | grep -q "is running"
}
if ! running
then
    cupsd
    for i in $(seq 50)
    do
        running && break
        sleep 0.2
    done
fi
lpadmin -p StubPrinter -E -v file:///dev/null
lpstat -p StubPrinter
