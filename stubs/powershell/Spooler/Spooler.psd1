# Manifest of the Windows print spooler stand-in (see Spooler.psm1); its cmdlets load on first use.
@{
    RootModule        = 'Spooler.psm1'
    ModuleVersion     = '1.0'
    GUID              = '6f1d1c2e-3b7a-4c55-9d0e-2a307c0ffee1'
    FunctionsToExport = @('Get-Printer', 'Add-Printer', 'Set-Printer', 'Rename-Printer', 'Remove-Printer',
        'Get-PrinterPort', 'Add-PrinterPort', 'Remove-PrinterPort', 'Get-PrinterDriver', 'Add-PrinterDriver', 'Remove-PrinterDriver',
        'Get-PrintJob', 'Remove-PrintJob', 'Get-CimInstance', 'Invoke-CimMethod', 'Remove-CimInstance',
        'Restart-Service', 'Get-NetNeighbor')
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
