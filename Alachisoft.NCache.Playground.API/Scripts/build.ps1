param([string]$project)
dotnet build $project -o (Join-Path $project 'bin') -nologo -v q
exit $LASTEXITCODE
