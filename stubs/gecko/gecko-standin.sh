#!/usr/bin/env bash
# Stand-in for the Gecko (Firefox) browser executable that Mythril starts (MYTHRIL_GECKO_PATH).
# It opens no window: it appends the arguments it was started with, one line per start, to
# $MYTHRIL_GECKO_STANDIN_LOG (default: gecko-standin.log beside this script) and exits.
echo "$*" >> "${MYTHRIL_GECKO_STANDIN_LOG:-$(dirname "$0")/gecko-standin.log}"
