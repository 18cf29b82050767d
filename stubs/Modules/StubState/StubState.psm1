# Shared helpers of the stand-in modules (AppvClient, Appx, Storage, Wmic): the machine's state is kept
# as JSON files in the folder that $env:STUBS_STATE names, and the Windows paths the modules are handed
# map into that folder.

function Read-StubState {
    param([string] $Name, [string[]] $List)

    $file = if ($env:STUBS_STATE) { Join-Path $env:STUBS_STATE $Name }
    $state = if ($file -and (Test-Path -LiteralPath $file)) { Get-Content -Raw -LiteralPath $file | ConvertFrom-Json } else { [pscustomobject]@{} }
    foreach ($property in $List) {
        $state | Add-Member -Force -NotePropertyName $property -NotePropertyValue @($state.$property | Where-Object { $null -ne $_ })
    }
    $state
}

function Write-StubState {
    param([string] $Name, $State)

    $null = New-Item -ItemType Directory -Force -Path $env:STUBS_STATE
    $State | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath (Join-Path $env:STUBS_STATE $Name)
}

# \\server\share\a\b -> $env:STUBS_STATE/shares/server/share/a/b, C:\a\b -> $env:STUBS_STATE/drives/C/a/b
# ('/' separates too, as Path.Combine joins on Linux); any other path is left as it is.
function ConvertTo-StubPath {
    param([string] $Path)

    if ($Path -match '^\\\\([^\\]+)\\(.*)$') {
        return Join-Path $env:STUBS_STATE (@('shares', $Matches[1]) + ($Matches[2] -split '[\\/]' | Where-Object { $_ }) -join '/')
    }
    if ($Path -match '^([A-Za-z]):\\?(.*)$') {
        return Join-Path $env:STUBS_STATE (@('drives', $Matches[1].ToUpperInvariant()) + ($Matches[2] -split '[\\/]' | Where-Object { $_ }) -join '/')
    }
    $Path
}
