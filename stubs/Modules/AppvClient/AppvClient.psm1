# Stand-in for Windows' App-V client PowerShell module (AppvClient): the cmdlets the library runs, with
# the parameters it passes, acting on the machine's App-V client in $env:STUBS_STATE/appv-client.json:
# Packages, ConnectionGroups (each with the PackageId and VersionId of its Packages), Configuration
# (name to value) and PublishingServers.

$StateFile = 'appv-client.json'
$Lists = 'Packages', 'ConnectionGroups', 'PublishingServers'

function ConvertTo-ClientPackage($Package) {
    [pscustomobject]@{
        PackageId          = [guid]$Package.PackageId
        VersionId          = [guid]$Package.VersionId
        Name               = $Package.Name
        Path               = $Package.Path
        Version            = $Package.Version
        IsPublishedToUser  = [bool]$Package.IsPublishedToUser
        UserPending        = [bool]$Package.UserPending
        InUse              = [bool]$Package.InUse
        InUseByCurrentUser = [bool]$Package.InUseByCurrentUser
    }
}

function ConvertTo-ClientConnectionGroup($Group) {
    $result = [pscustomobject]@{
        GroupId            = [guid]$Group.GroupId
        VersionId          = [guid]$Group.VersionId
        Name               = $Group.Name
        Priority           = [int]$Group.Priority
        InUse              = [bool]$Group.InUse
        IsEnabledToUser    = [bool]$Group.IsEnabledToUser
        UserPending        = [bool]$Group.UserPending
        IsEnabledGlobally  = [bool]$Group.IsEnabledGlobally
        GlobalPending      = [bool]$Group.GlobalPending
        InUseByCurrentUser = [bool]$Group.InUseByCurrentUser
        PercentLoaded      = [int]$Group.PercentLoaded
    }
    $result | Add-Member -MemberType ScriptMethod -Name GetPackages -Value {
        $group = Find-ConnectionGroup (Read-StubState $StateFile $Lists) $this.GroupId $this.VersionId
        foreach ($member in $group.Packages) {
            Get-AppvClientPackage -All -PackageId $member.PackageId -VersionId $member.VersionId
        }
    }
    $result
}

function Find-ConnectionGroup($State, [guid] $GroupId, [guid] $VersionId) {
    $State.ConnectionGroups | Where-Object { [guid]$_.GroupId -eq $GroupId -and [guid]$_.VersionId -eq $VersionId } | Select-Object -First 1
}

function Get-AppvClientPackage {
    param([string] $PackageId, [string] $VersionId, [string] $Name, [switch] $All)

    foreach ($package in (Read-StubState $StateFile $Lists).Packages) {
        if (($All -or $package.IsPublishedToUser) -and
            (-not $PackageId -or [guid]$package.PackageId -eq [guid]$PackageId) -and
            (-not $VersionId -or [guid]$package.VersionId -eq [guid]$VersionId) -and
            (-not $Name -or $package.Name -like $Name)) {
            ConvertTo-ClientPackage $package
        }
    }
}

function Unpublish-AppvClientPackage {
    param([guid] $PackageId, [guid] $VersionId, [string] $UserSID)

    $state = Read-StubState $StateFile $Lists
    $package = $state.Packages | Where-Object { [guid]$_.PackageId -eq $PackageId -and [guid]$_.VersionId -eq $VersionId }
    if (-not $package) {
        Write-Error "Application Virtualization Service failed to complete requested operation. Operation attempted: Unpublish Package. Error: the package $PackageId $VersionId was not found."
        return
    }
    if (-not $package.IsPublishedToUser) {
        Write-Error "Application Virtualization Service failed to complete requested operation. Operation attempted: Unpublish Package. Error: package is not published to the target of the operation."
        return
    }
    $package.IsPublishedToUser = $false
    Write-StubState $StateFile $state
    ConvertTo-ClientPackage $package
}

function Get-AppvClientConfiguration {
    param([Parameter(Position = 0)] [string] $Name = '*')

    foreach ($setting in (Read-StubState $StateFile $Lists).Configuration.PSObject.Properties) {
        if ($setting.Name -like $Name) {
            [pscustomobject]@{ Name = $setting.Name; Value = $setting.Value }
        }
    }
}

function Get-AppvPublishingServer {
    (Read-StubState $StateFile $Lists).PublishingServers
}

function Get-AppvClientConnectionGroup {
    param([string] $Name, [string] $GroupId, [string] $VersionId, [switch] $All)

    foreach ($group in (Read-StubState $StateFile $Lists).ConnectionGroups) {
        if (($All -or $group.IsEnabledToUser -or $group.IsEnabledGlobally) -and
            (-not $Name -or $group.Name -like $Name) -and
            (-not $GroupId -or [guid]$group.GroupId -eq [guid]$GroupId) -and
            (-not $VersionId -or [guid]$group.VersionId -eq [guid]$VersionId)) {
            ConvertTo-ClientConnectionGroup $group
        }
    }
}

function Add-AppvClientConnectionGroup {
    param([string] $Path)

    $definition = ([xml](Get-Content -Raw -LiteralPath (ConvertTo-StubPath $Path) -ErrorAction Stop)).AppConnectionGroup
    $state = Read-StubState $StateFile $Lists
    $members = @()
    foreach ($member in $definition.Packages.Package) {
        if (-not ($state.Packages | Where-Object { [guid]$_.PackageId -eq [guid]$member.PackageId -and [guid]$_.VersionId -eq [guid]$member.VersionId })) {
            Write-Error "The connection group's package $($member.PackageId) $($member.VersionId) has not been added to the machine."
            return
        }
        $members += [pscustomobject]@{ PackageId = $member.PackageId; VersionId = $member.VersionId }
    }
    if (Find-ConnectionGroup $state $definition.AppConnectionGroupId $definition.VersionId) {
        Write-Error "The connection group $($definition.AppConnectionGroupId) $($definition.VersionId) has already been added."
        return
    }

    $group = [pscustomobject]@{
        GroupId = $definition.AppConnectionGroupId; VersionId = $definition.VersionId; Name = $definition.DisplayName
        Priority = [int]$definition.Priority; InUse = $false; IsEnabledToUser = $false; UserPending = $false
        IsEnabledGlobally = $false; GlobalPending = $false; InUseByCurrentUser = $false; PercentLoaded = 100
        Packages = @($members)
    }
    $state.ConnectionGroups += $group
    Write-StubState $StateFile $state
    ConvertTo-ClientConnectionGroup $group
}

# Finds the connection group the cmdlet names, sets its fields (a null for removal) and saves the state.
function Update-ConnectionGroup([guid] $GroupId, [guid] $VersionId, [hashtable] $Fields) {
    $state = Read-StubState $StateFile $Lists
    $group = Find-ConnectionGroup $state $GroupId $VersionId
    if (-not $group) {
        Write-Error "The connection group $GroupId $VersionId was not found."
        return
    }
    if ($null -eq $Fields) {
        $state.ConnectionGroups = @($state.ConnectionGroups | Where-Object { $_ -ne $group })
    }
    foreach ($field in $Fields.Keys) {
        $group.$field = $Fields[$field]
    }
    Write-StubState $StateFile $state
    $group
}

function Remove-AppvClientConnectionGroup {
    param([guid] $GroupId, [guid] $VersionId)

    $null = Update-ConnectionGroup $GroupId $VersionId $null
}

function Enable-AppvClientConnectionGroup {
    param([guid] $GroupId, [guid] $VersionId)

    $group = Update-ConnectionGroup $GroupId $VersionId @{ IsEnabledToUser = $true }
    if ($group) {
        ConvertTo-ClientConnectionGroup $group
    }
}

function Disable-AppvClientConnectionGroup {
    param([guid] $GroupId, [guid] $VersionId)

    $null = Update-ConnectionGroup $GroupId $VersionId @{ IsEnabledToUser = $false }
}

Export-ModuleMember -Function *-Appv*
