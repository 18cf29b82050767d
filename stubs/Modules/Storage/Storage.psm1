# Stand-in for Windows' Storage module: the disk image cmdlets the library runs to mount App Attach
# disks, and the disk, partition and volume cmdlets it reads their drive letters and volume paths
# through. The machine's disk images are kept in $env:STUBS_STATE/storage.json (Images: ImagePath,
# Attached, Number, DriveLetter, VolumePath); an image's file must exist in the mapped path.

$StateFile = 'storage.json'
$Lists = 'Images'

function ConvertTo-DiskImage($Image) {
    [pscustomobject]@{ ImagePath = $Image.ImagePath; Attached = [bool]$Image.Attached; Number = $Image.Number }
}

function ConvertTo-Volume($Image) {
    [pscustomobject]@{ DriveLetter = $Image.DriveLetter; Path = $Image.VolumePath }
}

# The image at the path, as the state holds it or as a new detached one; an error when its file is missing.
function Find-DiskImage($State, [string] $ImagePath) {
    if (-not (Test-Path -LiteralPath (ConvertTo-StubPath $ImagePath))) {
        Write-Error "The system cannot find the file specified: '$ImagePath'."
        return
    }
    $image = $State.Images | Where-Object { $_.ImagePath -eq $ImagePath }
    if ($image) {
        return $image
    }
    $image = [pscustomobject]@{ ImagePath = $ImagePath; Attached = $false; Number = $null; DriveLetter = $null; VolumePath = $null }
    $State.Images += $image
    $image
}

function Get-DiskImage {
    param([string] $ImagePath, $Volume)

    $state = Read-StubState $StateFile $Lists
    if ($Volume) {
        return $state.Images | Where-Object { $_.Attached -and $_.VolumePath -eq $Volume.Path } | ForEach-Object { ConvertTo-DiskImage $_ }
    }
    $image = Find-DiskImage $state $ImagePath
    if ($image) {
        ConvertTo-DiskImage $image
    }
}

function Mount-DiskImage {
    param([string] $ImagePath, [string] $Access, [switch] $NoDriveLetter)

    $state = Read-StubState $StateFile $Lists
    $image = Find-DiskImage $state $ImagePath
    if (-not $image) {
        return
    }
    if ($image.Attached) {
        Write-Error "The disk image '$ImagePath' is already attached."
        return
    }
    $attached = @($state.Images | Where-Object { $_.Attached })
    $image.Attached = $true
    $image.Number = 1 + ($attached | ForEach-Object { $_.Number } | Measure-Object -Maximum).Maximum
    $image.DriveLetter = if (-not $NoDriveLetter) { [string]([char[]](68..90) | Where-Object { [string]$_ -notin $attached.DriveLetter } | Select-Object -First 1) }
    $image.VolumePath = '\\?\Volume{' + [guid]::NewGuid() + '}\'
    Write-StubState $StateFile $state
    ConvertTo-DiskImage $image
}

function Dismount-DiskImage {
    param([string] $ImagePath)

    $state = Read-StubState $StateFile $Lists
    $image = Find-DiskImage $state $ImagePath
    if ($image) {
        $image.Attached = $false
        $image.Number = $image.DriveLetter = $image.VolumePath = $null
        Write-StubState $StateFile $state
        ConvertTo-DiskImage $image
    }
}

function Get-Disk {
    param([int] $Number)

    $image = (Read-StubState $StateFile $Lists).Images | Where-Object { $_.Attached -and $_.Number -eq $Number }
    if (-not $image) {
        Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'."
        return
    }
    [pscustomobject]@{ Number = $Number; Location = $image.ImagePath }
}

function Get-Partition {
    param([Parameter(ValueFromPipeline)] $Disk)

    process {
        [pscustomobject]@{ DiskNumber = $Disk.Number; PartitionNumber = 1 }
    }
}

function Get-Volume {
    param([Parameter(ValueFromPipeline)] $Partition)

    process {
        (Read-StubState $StateFile $Lists).Images | Where-Object { $_.Attached -and (-not $Partition -or $_.Number -eq $Partition.DiskNumber) } | ForEach-Object { ConvertTo-Volume $_ }
    }
}

Export-ModuleMember -Function *-DiskImage, Get-Disk, Get-Partition, Get-Volume
