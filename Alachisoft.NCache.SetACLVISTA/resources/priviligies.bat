@echo off
rem Gives the install folder (first argument) the permissions the cache service needs:
rem the service accounts and local users may read, write and create files under it.
if "%~1"=="" exit /b 1
icacls "%~1" /grant *S-1-5-19:(OI)(CI)F /grant *S-1-5-20:(OI)(CI)F /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q
exit /b %ERRORLEVEL%
