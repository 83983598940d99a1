param([string]$env)
dotnet --version
exit $LASTEXITCODE
