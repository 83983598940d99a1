param([string]$env)
if ($env) { $java = Join-Path $env 'bin/java' } else { $java = 'java' }
& $java -version
exit $LASTEXITCODE
