# Family Gate install, run by Setup from the folder it extracted the payload to.
#   - copies Agent.exe and Desktop.exe to Program Files\FamilyGate and creates the data folder
#   - registers the FamilyGateAgent service and the tray at logon
#   - without -Upgrade, opens the sign-in window and fails when sign-in does not finish
#   - starts the service; any error ends the script with a non-zero exit code
param([switch]$Upgrade)
$ErrorActionPreference = 'Stop'
$dir = Join-Path $env:ProgramFiles 'FamilyGate'
$agent = Join-Path $dir 'Agent.exe'
$desktop = Join-Path $dir 'Desktop.exe'
$registered = Get-Service -Name 'FamilyGateAgent' -ErrorAction SilentlyContinue
# The running service holds Agent.exe open, so it is stopped before the files are replaced.
if ($registered) { Stop-Service -Name 'FamilyGateAgent' }
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Copy-Item -Path (Join-Path $PSScriptRoot 'Agent.exe'), (Join-Path $PSScriptRoot 'Desktop.exe') -Destination $dir -Force
New-Item -ItemType Directory -Force -Path (Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'FamilyGate') | Out-Null
if (-not $registered) { New-Service -Name 'FamilyGateAgent' -BinaryPathName "`"$agent`"" -StartupType Automatic | Out-Null }
Set-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run' -Name 'FamilyGateDesktop' -Value "`"$desktop`""
if (-not $Upgrade) {
    $signIn = Start-Process -FilePath $desktop -ArgumentList '--enroll' -Wait -PassThru
    if ($signIn.ExitCode -ne 0) { exit 1 }
}
Start-Service -Name 'FamilyGateAgent'
exit 0
