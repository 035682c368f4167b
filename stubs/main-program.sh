#!/bin/sh
# Stand-in for the main program that the updater starts at its end (AppStartPath): put beside the
# updater under that file name with its run bit, it records the arguments it was started with in args.txt beside it.
echo "$@" >> "$(dirname "$0")/args.txt"
