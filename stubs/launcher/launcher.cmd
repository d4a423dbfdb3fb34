@echo off
rem Stand-in for the launcher package's program: the launcher window is a separate program that
rem this repo installs but does not hold. It acknowledges readiness for the build it was given,
rem through a temporary file and a move, and exits 0.
rem Arguments: <ui config> --ftw-bootstrap-ack <ack.json> --ftw-bootstrap-build <build id>
echo {"BuildId": "%~5", "Ready": true}> "%~3.tmp"
move /y "%~3.tmp" "%~3" > nul
exit /b 0
