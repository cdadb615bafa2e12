# Makes the kiosk account a permanent administrator (run elevated by the agent: AdminSetup).
# Adds -User to the local Administrators group and turns UAC off; both take effect after a reboot.
# Exit 0 = done, 1 = a step failed.
param([string]$LogPath, [string]$User)

$ErrorActionPreference = 'Stop'

function Log([string]$Message) {
    Write-Output $Message
    if ($LogPath) { Add-Content -LiteralPath $LogPath -Value $Message -Encoding UTF8 }
}

if (-not $User) {
    Log 'No account given.'
    exit 1
}

# Administrators by its well-known SID, so a localized group name doesn't matter.
try {
    Add-LocalGroupMember -SID 'S-1-5-32-544' -Member $User
    Log "$User added to Administrators"
} catch [Microsoft.PowerShell.Commands.MemberExistsException] {
    Log "$User is already in Administrators"
} catch {
    Log "Administrators: $($_.Exception.Message)"
    exit 1
}

try {
    $key = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System'
    Set-ItemProperty -Path $key -Name EnableLUA -Value 0 -Type DWord
    Set-ItemProperty -Path $key -Name ConsentPromptBehaviorAdmin -Value 0 -Type DWord
    Log 'UAC: off (after reboot)'
} catch {
    Log "UAC: $($_.Exception.Message)"
    exit 1
}

exit 0
