#!/bin/sh
# Stand-in installer of the test catalogue's package SUTEST-APP: installs nothing but the marker its descriptor's
# DetectInstall rule looks for, in the folder named by SU_TEST_INSTALL_FOLDER (fails when that is not set).
: "${SU_TEST_INSTALL_FOLDER:?}"
mkdir -p "$SU_TEST_INSTALL_FOLDER" && echo 1.0.0 > "$SU_TEST_INSTALL_FOLDER/SUTEST-APP.installed"
