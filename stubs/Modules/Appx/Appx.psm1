# Stand-in for Windows' Appx module: the cmdlets the library runs, with the parameters it passes, acting
# on the MSIX packages registered on the machine and its shared package containers, kept in
# $env:STUBS_STATE/appx.json (Packages and Containers).

$StateFile = 'appx.json'
$Lists = 'Packages', 'Containers'

# The publisher id of a package family: the first 8 bytes of the SHA-256 of the publisher in UTF-16LE,
# 5 bits at a time (the last group padded with a zero bit) in Crockford's base32.
function Get-PublisherId([string] $Publisher) {
    $hash = [System.Security.Cryptography.SHA256]::HashData([System.Text.Encoding]::Unicode.GetBytes($Publisher))
    $bits = (($hash[0..7] | ForEach-Object { [Convert]::ToString($_, 2).PadLeft(8, '0') }) -join '') + '0'
    -join (0..12 | ForEach-Object { '0123456789abcdefghjkmnpqrstvwxyz'[[Convert]::ToInt32($bits.Substring($_ * 5, 5), 2)] })
}

function Read-PackageManifest([string] $Path, [switch] $Register) {
    $file = ConvertTo-StubPath $Path
    if ($Register) {
        return [xml](Get-Content -Raw -LiteralPath $file -ErrorAction Stop)
    }
    $zip = [System.IO.Compression.ZipFile]::OpenRead($file)
    try {
        $reader = [System.IO.StreamReader]::new($zip.GetEntry('AppxManifest.xml').Open())
        try { [xml]$reader.ReadToEnd() } finally { $reader.Dispose() }
    }
    finally {
        $zip.Dispose()
    }
}

function Add-AppxPackage {
    param([string] $Path, [switch] $Register, [switch] $DisableDevelopmentMode)

    try {
        $identity = (Read-PackageManifest $Path -Register:$Register).Package.Identity
        if (-not $identity) {
            throw 'It has no package identity.'
        }
    }
    catch {
        Write-Error "Deployment failed: the package at '$Path' could not be read. $_"
        return
    }

    $architecture = if ($identity.ProcessorArchitecture) { $identity.ProcessorArchitecture } else { 'neutral' }
    $publisherId = Get-PublisherId $identity.Publisher
    $fullName = '{0}_{1}_{2}__{3}' -f $identity.Name, $identity.Version, $architecture, $publisherId
    $state = Read-StubState $StateFile $Lists
    $state.Packages = @($state.Packages | Where-Object { $_.PackageFullName -ne $fullName }) + [pscustomobject]@{
        Name              = $identity.Name
        Publisher         = $identity.Publisher
        Version           = $identity.Version
        Architecture      = $architecture
        PackageFullName   = $fullName
        PackageFamilyName = '{0}_{1}' -f $identity.Name, $publisherId
        InstallLocation   = if ($Register) { ($Path -split '[\\/]' | Where-Object { $_ } | Select-Object -SkipLast 1) -join '\' } else { "C:\Program Files\WindowsApps\$fullName" }
    }
    Write-StubState $StateFile $state
}

function Get-AppxPackage {
    param([string] $Name = '*', [string] $Publisher = '*', [switch] $AllUsers, [string] $PackageTypeFilter)

    (Read-StubState $StateFile $Lists).Packages | Where-Object { $_.Name -like $Name -and $_.Publisher -like $Publisher }
}

function Get-AppSharedPackageContainer {
    param([string] $Name = '*')

    (Read-StubState $StateFile $Lists).Containers | Where-Object { $_.Name -like $Name }
}

function Add-AppSharedPackageContainer {
    param([string] $Path)

    $definition = ([xml](Get-Content -Raw -LiteralPath (ConvertTo-StubPath $Path) -ErrorAction Stop)).AppSharedPackageContainer
    $state = Read-StubState $StateFile $Lists
    if ($state.Containers | Where-Object { $_.Name -eq $definition.Name }) {
        Write-Error "The shared package container '$($definition.Name)' already exists."
        return
    }
    $container = [pscustomobject]@{
        Name               = $definition.Name
        Id                 = [guid]::NewGuid().ToString()
        PackageFamilyNames = @($definition.PackageFamily | ForEach-Object { $_.Name })
    }
    $state.Containers += $container
    Write-StubState $StateFile $state
    $container
}

function Remove-AppSharedPackageContainer {
    param([string] $Name)

    $state = Read-StubState $StateFile $Lists
    if (-not ($state.Containers | Where-Object { $_.Name -eq $Name })) {
        Write-Error "The shared package container '$Name' was not found."
        return
    }
    $state.Containers = @($state.Containers | Where-Object { $_.Name -ne $Name })
    Write-StubState $StateFile $state
}

Export-ModuleMember -Function *-Appx*, *-AppSharedPackageContainer
