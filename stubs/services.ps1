# Stand-in for the Windows service manager and registry: the commands Install.ps1 calls that pwsh
# lacks here. A service is a file in /var/lib/winhost holding its program, run under Debian's
# mono-service with its lock file beside it; a registry value is written to a file there.
$WinHost = '/var/lib/winhost'
New-Item -ItemType Directory -Force -Path $WinHost | Out-Null
function Get-Service { [CmdletBinding()] param($Name)
    if (Test-Path "$WinHost/$Name.service") { [pscustomobject]@{ Name = $Name } }
    else { Write-Error "Cannot find any service with service name '$Name'." } }
function New-Service { [CmdletBinding()] param($Name, $BinaryPathName, $StartupType)
    Set-Content -Path "$WinHost/$Name.service" -Value $BinaryPathName.Trim('"') }
function Start-Service { [CmdletBinding()] param($Name)
    $program = Get-Content "$WinHost/$Name.service"
    mono-service "-l:$WinHost/$Name.lock" "-d:$(Split-Path $program)" $program
    if ($LASTEXITCODE) { throw "Service '$Name' cannot be started." } }
function Stop-Service { [CmdletBinding()] param($Name)
    if (-not (Test-Path "$WinHost/$Name.lock")) { return }
    $id = [int](Get-Content "$WinHost/$Name.lock")
    /bin/kill $id
    Wait-Process -Id $id -ErrorAction SilentlyContinue }
function Set-ItemProperty { [CmdletBinding()] param($Path, $Name, $Value)
    Set-Content -Path "$WinHost/$Name.reg" -Value "$Path\$Name=$Value" }
