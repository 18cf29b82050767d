# Stand-in for Windows' wmic command, for the one query the library runs:
#   wmic userAccount where "<Name> = '<Value>' and ..." get sid
# It prints the header SID, then the SIDs of the user accounts in $env:STUBS_STATE/users.json
# (each with Name, Sid, LocalAccount and Disabled) that match every term of the where clause, each
# line padded to the column's width as wmic pads it, then a blank line.

function wmic {
    $query = $args -join ' '
    if ($query -notmatch "^userAccount\s+where\s+(.*)\s+get\s+sid$") {
        Write-Error "Invalid query: $query"
        return
    }
    $terms = [regex]::Matches($Matches[1], "(\w+)\s*=\s*'([^']*)'")

    $accounts = (Read-StubState 'users.json' 'Accounts').Accounts | Where-Object {
        $account = $_
        -not ($terms | Where-Object { "$($account.($_.Groups[1].Value))" -ne $_.Groups[2].Value })
    }
    $width = (@('SID') + @($accounts | ForEach-Object { $_.Sid }) | Measure-Object -Property Length -Maximum).Maximum + 2
    'SID'.PadRight($width)
    foreach ($account in $accounts) {
        $account.Sid.PadRight($width)
    }
    ''
}
