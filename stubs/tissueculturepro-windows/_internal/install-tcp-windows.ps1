# Stand-in for the Windows package's installer script, which is another product's build. It does
# only the file work that setup reads back. Services, PostgreSQL and HTTPS certificates are Windows
# host work and are not rebuilt here.
param(
    [Parameter(Mandatory)][ValidateSet('Install', 'Reinstall', 'Update')][string]$Action,
    [Parameter(Mandatory)][string]$InstallDir,
    [Parameter(Mandatory)][string]$DataDir,
    [switch]$EnablePrivateNetworkHttps
)

$ErrorActionPreference = 'Stop'
$packageDir = Split-Path -Parent $PSScriptRoot

New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
Copy-Item -Path (Join-Path $packageDir '*') -Destination $InstallDir -Recurse -Force
Write-Output "$Action copied the package into $InstallDir"

$configDir = Join-Path $DataDir 'config'
New-Item -ItemType Directory -Force -Path $configDir | Out-Null
Set-Content -Path (Join-Path $configDir 'install-metadata.ini') -Value "InstallDir=$InstallDir"
Write-Output "Wrote $configDir/install-metadata.ini"

if ($Action -eq 'Install') {
    $link = "http://localhost:3000/first-time-setup?token=$([guid]::NewGuid().ToString('N'))"
    Set-Content -Path (Join-Path $DataDir 'FIRST-TIME-SETUP-LINK.txt') -Value @('Open this link to create the first admin account:', $link)
    Write-Output "Wrote the first-time setup link to $DataDir"
}

Write-Output "Private Network HTTPS requested: $($EnablePrivateNetworkHttps.IsPresent)"
