@echo off
type "%~dp0Config\greeting.txt"
pause
