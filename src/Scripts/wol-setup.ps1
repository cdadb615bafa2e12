# Wake-on-LAN preparation for a club station (run elevated by the agent: WolSetup).
# Fast startup off (a hybrid shutdown leaves many adapters unable to see the magic packet) and
# wake on magic packet on every wired adapter. Exit 0 = applied, 1 = a step failed, 2 = no wired adapter.
param([string]$LogPath)

$ErrorActionPreference = 'Stop'
$failed = $false

function Log([string]$Message) {
    Write-Output $Message
    if ($LogPath) { Add-Content -LiteralPath $LogPath -Value $Message -Encoding UTF8 }
}

try {
    Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' `
        -Name HiberbootEnabled -Value 0 -Type DWord
    Log 'Fast startup: off'
} catch {
    Log "Fast startup: $($_.Exception.Message)"
    $failed = $true
}

# NdisPhysicalMedium 14 = 802.3 (wired Ethernet)
$adapters = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.NdisPhysicalMedium -eq 14 })
if ($adapters.Count -eq 0) {
    Log 'No wired network adapter found.'
    exit 2
}

foreach ($nic in $adapters) {
    try {
        Set-NetAdapterPowerManagement -Name $nic.Name -WakeOnMagicPacket Enabled
        Log "$($nic.Name): wake on magic packet enabled"
    } catch {
        Log "$($nic.Name): power management: $($_.Exception.Message)"
        $failed = $true
    }

    # Driver keywords: the standard one, and the one Realtek drivers use for wake from shutdown.
    foreach ($keyword in '*WakeOnMagicPacket', 'S5WakeOnLan') {
        $prop = Get-NetAdapterAdvancedProperty -Name $nic.Name -RegistryKeyword $keyword -ErrorAction SilentlyContinue
        if (-not $prop) { continue }
        try {
            Set-NetAdapterAdvancedProperty -Name $nic.Name -RegistryKeyword $keyword -RegistryValue 1 -NoRestart
            Log "$($nic.Name): $keyword = 1"
        } catch {
            Log "$($nic.Name): ${keyword}: $($_.Exception.Message)"
            $failed = $true
        }
    }

    & powercfg.exe /deviceenablewake "$($nic.InterfaceDescription)" | Out-Null
    if ($LASTEXITCODE -eq 0) {
        Log "$($nic.Name): allowed to wake the computer"
    } else {
        Log "$($nic.Name): powercfg /deviceenablewake failed ($LASTEXITCODE)"
        $failed = $true
    }
}

if ($failed) { exit 1 }
Log 'Done.'
exit 0
