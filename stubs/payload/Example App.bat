@echo off
rem Stand-in for the product's program, which MainExe in setup.ini names.
echo Example App is running.
pause
