# Hook of Claude Code and Codex CLI -> the island's bridge (ClaudeBridge, http://localhost:47811).
#   Claude Code: claude-hook.ps1 <Event>          the hook's JSON arrives on stdin
#   Codex CLI:   claude-hook.ps1 Codex <json>     notify puts the event's JSON last on the line
# The token beside this script (bridge.token) goes in X-Island-Token. For PermissionRequest the
# bridge's answer is printed to stdout, where Claude Code reads the decision; an empty answer
# leaves the choice to the terminal. Any failure exits quietly, so the agent is never held up.
$ErrorActionPreference = 'Stop'
try {
    $utf8 = New-Object System.Text.UTF8Encoding $false
    [Console]::OutputEncoding = $utf8
    $name = if ($args.Count -gt 0) { [string]$args[0] } else { '' }
    $query = ''
    if ($name -eq 'Codex') {
        # Codex's notify event: {"type":"agent-turn-complete","cwd":..,"last-assistant-message":..}
        $query = '?src=codex'
        $codex = ([string]$args[$args.Count - 1]) | ConvertFrom-Json
        if ($codex.type -ne 'agent-turn-complete') { exit 0 }
        $body = @{ hook_event_name = 'Stop'; cwd = [string]$codex.cwd;
                   last_assistant_message = [string]$codex.'last-assistant-message' } | ConvertTo-Json -Compress
    } else {
        $reader = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), $utf8)
        $body = $reader.ReadToEnd()
    }
    $token = (Get-Content -Raw -LiteralPath (Join-Path $PSScriptRoot 'bridge.token')).Trim()
    $path = if ($name -eq 'PermissionRequest') { 'permission' } else { 'notify' }
    # A permission waits for the user (the bridge answers within 110 s); the rest only report.
    $wait = if ($path -eq 'permission') { 115 } else { 5 }
    $answer = Invoke-WebRequest -UseBasicParsing -Method Post -Uri "http://localhost:47811/$path$query" `
        -ContentType 'application/json; charset=utf-8' -Headers @{ 'X-Island-Token' = $token } `
        -Body $utf8.GetBytes($body) -TimeoutSec $wait
    if ($path -eq 'permission' -and $answer.Content) { [Console]::Out.Write($answer.Content) }
} catch { }
exit 0
