<#
.SYNOPSIS
    OblaLin Pro: giver agentens konto læseadgang til serveren og intet andet.
.DESCRIPTION
    Performance Monitor Users, Event Log Readers, Distributed COM Users, WMI Enable Account og
    Remote Enable på root\cimv2 og root\Microsoft\Windows\TaskScheduler samt læseret på Service
    Control Manager. Kør som administrator, først med -WhatIf. De oprindelige indstillinger gemmes
    i OblaLin-grant-backup.json ved siden af scriptet, før noget ændres; -Remove fjerner præcis det,
    scriptet selv har tilføjet.
#>
[CmdletBinding(SupportsShouldProcess = $true)]
param(
    [string] $Account = 'DOMÆNE\svc-oblalin$',   # <== agentens konto
    [switch] $WinRM,
    [switch] $EnableFirewall,
    [string] $AgentAddress,
    [switch] $Remove
)
$ErrorActionPreference = 'Stop'
$sid = (New-Object System.Security.Principal.NTAccount($Account)).Translate([System.Security.Principal.SecurityIdentifier]).Value
$backupFile = Join-Path $PSScriptRoot 'OblaLin-grant-backup.json'
$backup = if (Test-Path $backupFile) { Get-Content $backupFile -Raw | ConvertFrom-Json } else { [pscustomobject]@{ Groups = @(); Namespaces = @(); Scm = $null; WinRM = $null } }
$groups = 'S-1-5-32-558', 'S-1-5-32-573', 'S-1-5-32-562'   # Performance Monitor Users, Event Log Readers, Distributed COM Users
$namespaces = 'root\cimv2', 'root\Microsoft\Windows\TaskScheduler'
$aceMask = 0x21                                            # WBEM_ENABLE + WBEM_REMOTE_ACCESS

foreach ($groupSid in $groups) {
    $group = Get-LocalGroup -SID $groupSid
    $member = Get-LocalGroupMember -Group $group | Where-Object { $_.SID.Value -eq $sid }
    if (-not $Remove -and -not $member -and $PSCmdlet.ShouldProcess($group.Name, "Tilføj $Account")) {
        Add-LocalGroupMember -Group $group -Member $sid
        $backup.Groups += $groupSid
    }
    elseif ($Remove -and $member -and $backup.Groups -contains $groupSid -and $PSCmdlet.ShouldProcess($group.Name, "Fjern $Account")) {
        Remove-LocalGroupMember -Group $group -Member $sid
    }
}

foreach ($namespace in $namespaces) {
    $security = Get-WmiObject -Namespace $namespace -Class __SystemSecurity
    $descriptor = $security.GetSecurityDescriptor().Descriptor
    $ours = @($descriptor.DACL | Where-Object { $_.Trustee.SIDString -eq $sid })
    if (-not $Remove -and $ours.Count -eq 0 -and $PSCmdlet.ShouldProcess($namespace, "Enable Account og Remote Enable til $Account")) {
        $backup.Namespaces += [pscustomobject]@{ Namespace = $namespace; Sddl = ([wmiclass]'Win32_SecurityDescriptorHelper').Win32SDToSDDL($descriptor).SDDL }
        $trustee = ([wmiclass]'Win32_Trustee').CreateInstance()
        $trustee.SIDString = $sid
        $ace = ([wmiclass]'Win32_ACE').CreateInstance()
        $ace.AccessMask = $aceMask
        $ace.AceFlags = 0x2                                 # CONTAINER_INHERIT
        $ace.AceType = 0                                    # ACCESS_ALLOWED
        $ace.Trustee = $trustee
        $descriptor.DACL += $ace.psobject.BaseObject
        [void]$security.SetSecurityDescriptor($descriptor)
    }
    elseif ($Remove -and $ours.Count -gt 0 -and ($backup.Namespaces | Where-Object Namespace -eq $namespace) -and $PSCmdlet.ShouldProcess($namespace, "Fjern $Account")) {
        $descriptor.DACL = @($descriptor.DACL | Where-Object { $_.Trustee.SIDString -ne $sid })
        [void]$security.SetSecurityDescriptor($descriptor)
    }
}

$scm = ((sc.exe sdshow scmanager) -join '').Trim()
$scmAce = "(A;;CCLCRPRC;;;$sid)"
if (-not $Remove -and $scm -notlike "*$scmAce*" -and $PSCmdlet.ShouldProcess('Service Control Manager', "Læseret til $Account")) {
    $backup.Scm = $scm
    $updated = $scm -replace '^(D:[^S]*)', "`$1$scmAce"
    sc.exe sdset scmanager $updated | Out-Null
}
elseif ($Remove -and $backup.Scm -and $scm -like "*$scmAce*" -and $PSCmdlet.ShouldProcess('Service Control Manager', "Fjern $Account")) {
    sc.exe sdset scmanager ($scm.Replace($scmAce, '')) | Out-Null
}

if ($WinRM) {
    $winrm = (Get-Item WSMan:\localhost\Service\RootSDDL).Value
    $winrmAce = "(A;;GR;;;$sid)"
    if (-not $Remove -and $winrm -notlike "*$winrmAce*" -and $PSCmdlet.ShouldProcess('WinRM', "Læseadgang til $Account")) {
        $backup.WinRM = $winrm
        Set-Item WSMan:\localhost\Service\RootSDDL -Value ($winrm -replace '^(O:[^D]*D:[^S]*)', "`$1$winrmAce") -Force
    }
    elseif ($Remove -and $backup.WinRM -and $PSCmdlet.ShouldProcess('WinRM', "Fjern $Account")) {
        Set-Item WSMan:\localhost\Service\RootSDDL -Value ($winrm.Replace($winrmAce, '')) -Force
    }
}

if ($EnableFirewall) {
    $rules = @{ 'OblaLin Agent: WMI (DCOM)' = @{ Protocol = 'TCP'; LocalPort = 'RPC' }; 'OblaLin Agent: RPC Endpoint Mapper' = @{ Protocol = 'TCP'; LocalPort = 'RPCEPMap' }; 'OblaLin Agent: WinRM' = @{ Protocol = 'TCP'; LocalPort = '5985' } }
    foreach ($name in $rules.Keys) {
        $existing = Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue
        if ($Remove -and $existing -and $PSCmdlet.ShouldProcess($name, 'Fjern firewallregel')) { Remove-NetFirewallRule -DisplayName $name }
        elseif (-not $Remove -and -not $existing) {
            if (-not $AgentAddress) { throw '-EnableFirewall kræver -AgentAddress <ip>.' }
            $rule = $rules[$name]
            if ($PSCmdlet.ShouldProcess($name, "Tillad fra $AgentAddress")) {
                New-NetFirewallRule -DisplayName $name -Direction Inbound -Action Allow -Protocol $rule.Protocol -LocalPort $rule.LocalPort -RemoteAddress $AgentAddress | Out-Null
            }
        }
    }
}

if (-not $WhatIfPreference) {
    if ($Remove) { Remove-Item $backupFile -ErrorAction SilentlyContinue }
    else { $backup | ConvertTo-Json -Depth 4 | Set-Content $backupFile -Encoding UTF8 }
}
Write-Host ($(if ($Remove) { "OblaLin: rettighederne til $Account er fjernet." } else { "OblaLin: $Account har nu læseadgang." }))
