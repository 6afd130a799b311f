# Installs DorteRix Kid on Windows: run as administrator from the folder that holds DorteRix.Kid.exe.
# Creates the data folder (administrators and SYSTEM only) and registers the DorteRixKidPrototype service
# to run "DorteRix.Kid.exe --service" at boot, restarted on failure. Running it again keeps the saved pairing.
#Requires -RunAsAdministrator
$ErrorActionPreference = 'Stop'
$name = 'DorteRixKidPrototype'
$exe = Join-Path $PSScriptRoot 'DorteRix.Kid.exe'
$data = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) $name
New-Item -ItemType Directory -Force -Path $data | Out-Null
icacls $data /inheritance:r /grant:r '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-18:(OI)(CI)F' | Out-Null
if (Get-Service $name -ErrorAction SilentlyContinue) {
    sc.exe config $name binPath= "`"$exe`" --service" start= auto | Out-Null
} else {
    New-Service -Name $name -BinaryPathName "`"$exe`" --service" -DisplayName 'DorteRix Kid DNS' -StartupType Automatic | Out-Null
}
sc.exe failure $name reset= 86400 actions= restart/5000/restart/5000/restart/30000 | Out-Null
if ($LASTEXITCODE) { throw "Could not set the service's recovery actions (sc.exe exit $LASTEXITCODE)." }
Write-Host "DorteRix Kid installed. Open DorteRix.Kid.exe as administrator to pair this PC."
