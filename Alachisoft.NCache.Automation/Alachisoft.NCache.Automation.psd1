@{
    RootModule        = 'Alachisoft.NCache.Automation.dll'
    ModuleVersion     = '1.0.0'
    GUID              = '5b0f6a53-8f3e-4c0e-9a55-2f4b7c1e6d21'
    Description       = 'Cmdlets for the cache servers and their caches.'
    PowerShellVersion = '7.4'
    CmdletsToExport   = '*'
    FunctionsToExport = @()
    AliasesToExport   = @()
    VariablesToExport = @()
}
