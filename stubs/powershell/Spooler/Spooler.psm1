# Stands in for Windows' print spooler and the cmdlets the program calls on it: PrintManagement
# (Get/Add/Set/Rename/Remove-Printer, Get/Add/Remove-PrinterPort, Get/Add/Remove-PrinterDriver,
# Get/Remove-PrintJob), CimCmdlets (Win32_Printer, Win32_SerialPort, SetDefaultPrinter,
# Remove-CimInstance), Restart-Service Spooler, and NetTCPIP's Get-NetNeighbor.
# Queues are the world's CUPS queues (CUPS_SERVER); what Windows keeps beside a queue (its driver
# and port names, the ports, the installed drivers) lives in $env:KP307_STATE/spooler/spooler.json.
# A Windows name is a CUPS queue name by the rule of stubs/winspool/winspool.c: space -> '_',
# A-Z a-z 0-9 . ( ) - kept, any other UTF-8 byte -> =XX ("PSF-307 - KOT" is PSF-307_-_KOT).

$env:LC_ALL = 'C'
$StateFile = Join-Path $env:KP307_STATE 'spooler/spooler.json'

function ConvertTo-CupsName([string]$Name) {
    -join ([Text.Encoding]::UTF8.GetBytes($Name) | ForEach-Object {
        if ($_ -eq 32) { '_' }
        elseif ([char]$_ -cmatch '[A-Za-z0-9.()-]') { [char]$_ }
        else { '=' + $_.ToString('X2') }
    })
}

function ConvertFrom-CupsName([string]$Queue) {
    $bytes = [Collections.Generic.List[byte]]::new()
    for ($i = 0; $i -lt $Queue.Length; $i++) {
        if ($Queue[$i] -eq '_') { $bytes.Add(32) }
        elseif ($Queue.Substring($i) -cmatch '^=([0-9A-F]{2})') { $bytes.Add([Convert]::ToByte($Matches[1], 16)); $i += 2 }
        else { $bytes.Add([byte]$Queue[$i]) }
    }
    [Text.Encoding]::UTF8.GetString($bytes.ToArray())
}

function Read-State {
    $s = Get-Content -Raw -LiteralPath $StateFile -ErrorAction Ignore | ConvertFrom-Json
    if (-not $s) { $s = [pscustomobject]@{ Drivers = @(); Ports = @(); Printers = @() } }
    $s
}

function Save-State($s) {
    $null = New-Item -ItemType Directory -Force -Path (Split-Path $StateFile)
    ConvertTo-Json $s -Depth 4 -Compress | Set-Content -LiteralPath $StateFile
}

function Write-Fail($Cmdlet, [string]$Message, [string]$Category = 'ObjectNotFound') {
    $Cmdlet.WriteError([Management.Automation.ErrorRecord]::new([Exception]::new($Message), 'Spooler', $Category, $null))
}

# Runs a CUPS tool; its error text is thrown when it fails.
function Invoke-Cups {
    $ErrorActionPreference = 'Continue'
    $out = @(& $args[0] @($args | Select-Object -Skip 1) 2>&1 | ForEach-Object { "$_" })
    if ($LASTEXITCODE) { throw ($out -join ' ') }
    $out
}

# The queues cupsd has: Windows name, CUPS name, device URI.
function Get-Queue {
    $ErrorActionPreference = 'Continue'
    foreach ($l in (lpstat -v 2>$null)) {
        if ($l -match '^device for (\S+): (.*)$') {
            [pscustomobject]@{ Name = ConvertFrom-CupsName $Matches[1]; Queue = $Matches[1]; Uri = $Matches[2] }
        }
    }
}

function Get-DefaultQueue {
    $ErrorActionPreference = 'Continue'
    if ((lpstat -d 2>$null) -match 'destination: (\S+)') { $Matches[1] }
}

# A port of the state; USBnnn ports exist as Windows' USB monitor makes them.
function Find-Port($s, [string]$Name) {
    $p = @($s.Ports | Where-Object Name -eq $Name)[0]
    if (-not $p -and $Name -match '^USB[0-9]+$') { $p = [pscustomobject]@{ Name = $Name } }
    $p
}

# A USBnnn port is the cable of the printer plugged in on it ($KP307_STATE/usb/<printer>-USBnnn).
function Get-PortUri($Port) {
    if ($Port.PrinterHostAddress) { return "socket://$($Port.PrinterHostAddress):$($Port.PortNumber)" }
    $cable = @(Get-ChildItem -Path (Join-Path $env:KP307_STATE 'usb') -Filter "*-$($Port.Name)" -ErrorAction Ignore)[0]
    if ($Port.Name -match '^USB[0-9]+$' -and $cable) { return 'port:' + $cable.FullName }
    'port:' + (Join-Path $env:KP307_STATE ('ports/' + $Port.Name.TrimEnd(':')))
}

function Set-PrinterState($s, [string]$Name, $Entry) {
    $s.Printers = @(@($s.Printers | Where-Object Name -ne $Name) + @($Entry | Where-Object { $_ }))
    Save-State $s
}

function Get-Printer {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    $s = Read-State
    $all = foreach ($q in Get-Queue) {
        $m = @($s.Printers | Where-Object Name -eq $q.Name)[0]
        [pscustomobject]@{ Name = $q.Name; DriverName = [string]$m.DriverName; PortName = [string]$m.PortName }
    }
    if (-not $Name) { return $all }
    foreach ($n in $Name) {
        $hit = @($all | Where-Object Name -like $n)
        if ($hit) { $hit } else { Write-Fail $PSCmdlet "No MSFT_Printer objects found with property 'Name' equal to '$n'." }
    }
}

function Add-Printer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory)][string]$DriverName,
        [Parameter(Mandatory)][string]$PortName)
    $s = Read-State
    if (Get-Queue | Where-Object Name -eq $Name) { return Write-Fail $PSCmdlet 'The specified printer already exists.' ResourceExists }
    if (@($s.Drivers) -notcontains $DriverName) {
        return Write-Fail $PSCmdlet 'The specified driver does not exist. Use add-printerdriver to install the driver, and then try again.'
    }
    $port = Find-Port $s $PortName
    if (-not $port) { return Write-Fail $PSCmdlet 'The specified port does not exist. Use add-printerport to add a new port, and then try again.' }
    try { Invoke-Cups lpadmin -p (ConvertTo-CupsName $Name) -D $Name -v (Get-PortUri $port) -E } catch { return Write-Fail $PSCmdlet $_ InvalidOperation }
    Set-PrinterState $s $Name ([pscustomobject]@{ Name = $Name; DriverName = $DriverName; PortName = $port.Name })
}

function Set-Printer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$PortName, [string]$DriverName)
    $s = Read-State
    $q = @(Get-Queue | Where-Object Name -eq $Name)[0]
    if (-not $q) { return Write-Fail $PSCmdlet "No MSFT_Printer objects found with property 'Name' equal to '$Name'." }
    $m = @($s.Printers | Where-Object Name -eq $Name)[0]
    if (-not $m) { $m = [pscustomobject]@{ Name = $q.Name; DriverName = ''; PortName = '' } }
    if ($DriverName) {
        if (@($s.Drivers) -notcontains $DriverName) { return Write-Fail $PSCmdlet 'The specified driver does not exist.' }
        $m.DriverName = $DriverName
    }
    if ($PortName) {
        $port = Find-Port $s $PortName
        if (-not $port) { return Write-Fail $PSCmdlet 'The specified port does not exist.' }
        try { Invoke-Cups lpadmin -p $q.Queue -v (Get-PortUri $port) } catch { return Write-Fail $PSCmdlet $_ InvalidOperation }
        $m.PortName = $port.Name
    }
    Set-PrinterState $s $Name $m
}

# CUPS can't rename a queue: the new one takes the old one's device, jobs and default.
function Rename-Printer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory, Position = 1)][string]$NewName)
    $s = Read-State
    $queues = @(Get-Queue)
    $q = @($queues | Where-Object Name -eq $Name)[0]
    if (-not $q) { return Write-Fail $PSCmdlet "No MSFT_Printer objects found with property 'Name' equal to '$Name'." }
    $new = ConvertTo-CupsName $NewName
    if ($queues | Where-Object { $_.Queue -eq $new -and $_.Queue -ne $q.Queue }) {
        return Write-Fail $PSCmdlet 'The specified printer already exists.' ResourceExists
    }
    try {
        if ($new -ne $q.Queue) {
            $default = (Get-DefaultQueue) -eq $q.Queue
            Invoke-Cups lpadmin -p $new -D $NewName -v $q.Uri -E
            if (lpstat -o $q.Queue 2>$null) { Invoke-Cups lpmove $q.Queue $new }
            Invoke-Cups lpadmin -x $q.Queue
            if ($default) { Invoke-Cups lpadmin -d $new }
        }
    } catch { return Write-Fail $PSCmdlet $_ InvalidOperation }
    $m = @($s.Printers | Where-Object Name -eq $Name)[0]
    $s.Printers = @($s.Printers | Where-Object Name -ne $Name)
    if ($m) { $m.Name = $NewName }
    Set-PrinterState $s $NewName $m
}

function Remove-Printer {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    $q = @(Get-Queue | Where-Object Name -eq $Name)[0]
    if (-not $q) { return Write-Fail $PSCmdlet "No MSFT_Printer objects found with property 'Name' equal to '$Name'." }
    try { Invoke-Cups lpadmin -x $q.Queue } catch { return Write-Fail $PSCmdlet $_ InvalidOperation }
    Set-PrinterState (Read-State) $Name $null
}

function Get-PrinterPort {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    $s = Read-State
    if (-not $Name) { return $s.Ports | ForEach-Object { [pscustomobject]@{ Name = $_.Name; PrinterHostAddress = $_.PrinterHostAddress; PortNumber = $_.PortNumber } } }
    foreach ($n in $Name) {
        $p = Find-Port $s $n
        if ($p) { [pscustomobject]@{ Name = $p.Name; PrinterHostAddress = $p.PrinterHostAddress; PortNumber = $p.PortNumber } }
        else { Write-Fail $PSCmdlet "No MSFT_PrinterPort objects found with property 'Name' equal to '$n'." }
    }
}

function Add-PrinterPort {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [string]$PrinterHostAddress, [uint32]$PortNumber = 9100)
    $s = Read-State
    if (@($s.Ports | Where-Object Name -eq $Name)) { return Write-Fail $PSCmdlet 'The specified port already exists.' ResourceExists }
    $p = if ($PrinterHostAddress) { [pscustomobject]@{ Name = $Name; PrinterHostAddress = $PrinterHostAddress; PortNumber = $PortNumber } }
         else { [pscustomobject]@{ Name = $Name } }
    $s.Ports = @(@($s.Ports) + $p)
    Save-State $s
}

function Remove-PrinterPort {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    $s = Read-State
    if (-not @($s.Ports | Where-Object Name -eq $Name)) { return Write-Fail $PSCmdlet "No MSFT_PrinterPort objects found with property 'Name' equal to '$Name'." }
    if (Get-Printer | Where-Object PortName -eq $Name) { return Write-Fail $PSCmdlet 'The specified port is in use.' ResourceBusy }
    $s.Ports = @($s.Ports | Where-Object Name -ne $Name)
    Save-State $s
}

function Get-PrinterDriver {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    $drivers = @((Read-State).Drivers)
    if (-not $Name) { return $drivers | ForEach-Object { [pscustomobject]@{ Name = $_ } } }
    foreach ($n in $Name) {
        $hit = @($drivers | Where-Object { $_ -like $n })
        if ($hit) { $hit | ForEach-Object { [pscustomobject]@{ Name = $_ } } }
        else { Write-Fail $PSCmdlet "No MSFT_PrinterDriver objects found with property 'Name' equal to '$n'." }
    }
}

function Add-PrinterDriver {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    $s = Read-State
    if (@($s.Drivers) -notcontains $Name) { $s.Drivers = @(@($s.Drivers) + $Name); Save-State $s }
}

function Remove-PrinterDriver {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    $s = Read-State
    if (@($s.Drivers) -notcontains $Name) { return Write-Fail $PSCmdlet "No MSFT_PrinterDriver objects found with property 'Name' equal to '$Name'." }
    $s.Drivers = @($s.Drivers | Where-Object { $_ -ne $Name })
    Save-State $s
}

# The queue's jobs from lpq -l (document names as CUPS keeps them, up to 39 characters).
function Get-PrintJob {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$PrinterName)
    $ErrorActionPreference = 'Continue'
    $q = @(Get-Queue | Where-Object Name -eq $PrinterName)[0]
    if (-not $q) { return Write-Fail $PSCmdlet "The specified printer was not found." }
    $job = $null
    foreach ($l in (lpq -l -P $q.Queue 2>$null)) {
        if ($l -match '^\S+: (\S+)\s+\[job (\d+) ') { $job = @{ Id = [uint32]$Matches[2]; Status = if ($Matches[1] -eq 'active') { 'Printing' } else { 'Normal' } } }
        elseif ($job -and $l -match '^\s+(.*?)\s+[0-9.]+ bytes$') {
            [pscustomobject]@{ Id = $job.Id; PrinterName = $q.Name; DocumentName = $Matches[1]; JobStatus = $job.Status; TotalPages = 0 }
            $job = $null
        }
    }
}

function Remove-PrintJob {
    [CmdletBinding(SupportsShouldProcess, DefaultParameterSetName = 'Id')]
    param([Parameter(Mandatory, ValueFromPipeline, ParameterSetName = 'Input')]$InputObject,
        [Parameter(Mandatory, ParameterSetName = 'Id')][string]$PrinterName,
        [Parameter(Mandatory, ParameterSetName = 'Id')][uint32]$ID)
    process {
        $printer, $n = if ($InputObject) { $InputObject.PrinterName, $InputObject.Id } else { $PrinterName, $ID }
        try { Invoke-Cups cancel "$(ConvertTo-CupsName $printer)-$n" } catch { Write-Fail $PSCmdlet "The specified print job was not found: $n." }
    }
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Filter, [string]$Namespace)
    $items = switch ($ClassName) {
        'Win32_Printer' {
            $default = Get-DefaultQueue
            foreach ($p in Get-Printer) {
                [pscustomobject]@{
                    CreationClassName = 'Win32_Printer'; Name = $p.Name; DriverName = $p.DriverName; PortName = $p.PortName
                    Default = (ConvertTo-CupsName $p.Name) -eq $default }
            }
        }
        'Win32_SerialPort' {
            foreach ($l in Get-Content -LiteralPath (Join-Path $env:KP307_STATE 'bt/comports.tsv') -ErrorAction Ignore) {
                $f = $l -split "`t"
                if ($f.Count -ge 3) {
                    [pscustomobject]@{
                        CreationClassName = 'Win32_SerialPort'; DeviceID = $f[0]; PNPDeviceID = $f[1]; Name = $f[2]; Caption = $f[2] }
                }
            }
        }
        default { return Write-Fail $PSCmdlet 'Invalid class ' MetadataError }
    }
    if ($Filter -match "^\s*(\w+)\s*=\s*'?(.*?)'?\s*$") {
        $prop, $value = $Matches[1], $Matches[2]
        $items = $items | Where-Object { "$($_.$prop)" -eq $value }
    }
    $items
}

function Invoke-CimMethod {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$InputObject, [Parameter(Mandatory)][string]$MethodName)
    process {
        if ($InputObject.CreationClassName -ne 'Win32_Printer' -or $MethodName -ne 'SetDefaultPrinter') {
            return Write-Fail $PSCmdlet "Method not found: $MethodName" MetadataError
        }
        try { Invoke-Cups lpadmin -d (ConvertTo-CupsName $InputObject.Name) } catch { return Write-Fail $PSCmdlet $_ InvalidOperation }
        [pscustomobject]@{ ReturnValue = 0 }
    }
}

function Remove-CimInstance {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, ValueFromPipeline)]$InputObject)
    process {
        if ($InputObject.CreationClassName -ne 'Win32_Printer') { return Write-Fail $PSCmdlet 'Not supported' NotImplemented }
        Remove-Printer -Name $InputObject.Name
    }
}

# The spooler restarts with its queues and jobs: stopped queues start again.
function Restart-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name, [switch]$Force)
    foreach ($n in $Name) {
        if ($n -ne 'Spooler') { Write-Fail $PSCmdlet "Cannot find any service with service name '$n'."; continue }
        foreach ($q in Get-Queue) {
            try { Invoke-Cups cupsenable $q.Queue; Invoke-Cups cupsaccept $q.Queue } catch { Write-Fail $PSCmdlet $_ InvalidOperation }
        }
    }
}

# The neighbour table of this network namespace, as Windows shows it.
function Get-NetNeighbor {
    [CmdletBinding()]
    param([ValidateSet('IPv4', 'IPv6')][string]$AddressFamily)
    $ErrorActionPreference = 'Continue'
    $states = @{ REACHABLE = 'Reachable'; STALE = 'Stale'; DELAY = 'Delay'; PROBE = 'Probe'; FAILED = 'Unreachable'
        INCOMPLETE = 'Incomplete'; PERMANENT = 'Permanent'; NOARP = 'Permanent' }
    $family = @(if ($AddressFamily -eq 'IPv4') { '-4' } elseif ($AddressFamily -eq 'IPv6') { '-6' })
    foreach ($l in (ip @family neigh show 2>$null)) {
        $f = -split $l
        $mac = if ($l -match 'lladdr (\S+)') { $Matches[1].ToUpper().Replace(':', '-') } else { '00-00-00-00-00-00' }
        [pscustomobject]@{ IPAddress = $f[0]; InterfaceAlias = $f[2]; LinkLayerAddress = $mac; State = $states[$f[-1]]
            AddressFamily = if ($f[0] -match ':') { 'IPv6' } else { 'IPv4' } }
    }
}
