# CHECKDEBUG.ps1: the panel's diagnostics (runDiagnostics, generateDiagnosticLog, configureTurboFirewall).
# Checks what phones need to reach DraneDex Server on this PC, adds the firewall rule when it is
# missing and writes the report to %LOCALAPPDATA%\BrinoRio\checkdebug.log.
$port = 8000
# Same rule name and netsh arguments as SystemDiagnostics.
$ruleName = 'DraneDex Server'
$report = New-Object System.Collections.Generic.List[string]

function Report([string]$line) {
    $report.Add($line)
    Write-Host $line
}

function Invoke-Netsh([string]$arguments) {
    (Start-Process netsh -ArgumentList $arguments -Wait -PassThru -NoNewWindow).ExitCode
}

Report "DraneDex Server diagnostics, $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')"

$identity = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
Report "Elevated: $($identity.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator))"

$listening = [Net.NetworkInformation.IPGlobalProperties]::GetIPGlobalProperties().GetActiveTcpListeners() | Where-Object { $_.Port -eq $port }
Report "Something listens on TCP ${port}: $([bool]$listening)"

$ruleOk = (Invoke-Netsh "advfirewall firewall show rule name=`"$ruleName`"") -eq 0
Report "Firewall rule '$ruleName': $ruleOk"

foreach ($file in 'PresentMon.exe', 'PawnIO_setup.exe') {
    Report "$file beside the program: $(Test-Path (Join-Path $PSScriptRoot $file))"
}

if (-not $ruleOk) {
    $added = (Invoke-Netsh "advfirewall firewall add rule name=`"$ruleName`" dir=in action=allow protocol=TCP localport=$port profile=any") -eq 0
    Report "Firewall rule added: $added"
}

$logDir = Join-Path $env:LOCALAPPDATA 'BrinoRio'
New-Item -ItemType Directory -Force -Path $logDir | Out-Null
$logPath = Join-Path $logDir 'checkdebug.log'
$report | Set-Content -Path $logPath -Encoding UTF8
Write-Host "Report written to $logPath"

Write-Host 'Press any key to close.'
[void][Console]::ReadKey($true)
