@echo off
rem Stand-in for the game client, which is not rebuilt here. It writes the arguments it was given
rem and the connection or handoff file that they name to game-run.txt beside itself, then exits.
rem Arguments: --ftw-connection-file <file> or --ftw-launch-handoff <file> [-logFile <file>]
echo %*> "%~dp0game-run.txt"
type "%~2" >> "%~dp0game-run.txt"
exit /b 0
