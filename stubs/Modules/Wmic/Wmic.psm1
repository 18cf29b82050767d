# Stand-in for Windows' wmic command, for the one query the library runs:
#   wmic userAccount where "<Name> = '<Value>' and ..." get sid
# It prints the header SID, then the SIDs of the user accounts in $env:STUBS_STATE/users.json
# (each with Name, Sid, LocalAccount and Disabled) that match every term of the where clause.

function wmic {
    $query = $args -join ' '
    if ($query -notmatch "^userAccount\s+where\s+(.*)\s+get\s+sid$") {
        Write-Error "Invalid query: $query"
        return
    }
    $terms = [regex]::Matches($Matches[1], "(\w+)\s*=\s*'([^']*)'")

    'SID'
    foreach ($account in (Read-StubState 'users.json' 'Accounts').Accounts) {
        if (-not ($terms | Where-Object { "$($account.($_.Groups[1].Value))" -ne $_.Groups[2].Value })) {
            $account.Sid + '  '
        }
    }
    ''
}
