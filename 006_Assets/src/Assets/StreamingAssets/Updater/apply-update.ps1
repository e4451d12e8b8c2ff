# Installs a prepared ZenneLor update on Windows. UnityAppUpdateInstaller.StartWindowsHelper copies this file
# into the update's staging folder beside plan.json and runs it with -PlanPath as the app quits (as
# administrator when the plan says elevated). plan.json holds parentPid, installDir, payloadRoot (the new
# build's folder), exeName, version, stagingDir, resultPath (what the next launch reads: "ok <version>" or
# "failed: <reason>"), logPath and elevated.
param([Parameter(Mandatory = $true)][string]$PlanPath)

$ErrorActionPreference = 'Stop'
$plan = Get-Content -LiteralPath $PlanPath -Raw -Encoding UTF8 | ConvertFrom-Json # the installer writes UTF-8, no BOM

function Write-Log([string]$message) {
    Add-Content -LiteralPath $plan.logPath -Value "$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss') $message" -Encoding UTF8
}

function Write-Result([string]$result) {
    Set-Content -LiteralPath $plan.resultPath -Value $result -Encoding UTF8
    Write-Log $result
}

try {
    Write-Log "Waiting for ZenneLor ($($plan.parentPid)) to quit."
    Wait-Process -Id $plan.parentPid -ErrorAction SilentlyContinue

    # The installed build is moved aside inside its own folder (the same drive, so a move works), so that a
    # failure can put it back.
    $previous = Join-Path $plan.installDir '.zennelor-previous'
    if (Test-Path -LiteralPath $previous) { Remove-Item -LiteralPath $previous -Recurse -Force }
    New-Item -ItemType Directory -Path $previous | Out-Null
    $movedAside = $false
    try {
        @(Get-ChildItem -LiteralPath $plan.installDir -Force | Where-Object { $_.FullName -ne $previous }) | Move-Item -Destination $previous
        $movedAside = $true
        Get-ChildItem -LiteralPath $plan.payloadRoot -Force | Copy-Item -Destination $plan.installDir -Recurse -Force
    }
    catch {
        # Once the old build is all aside, whatever the install folder holds is the new one, part copied.
        if ($movedAside) { @(Get-ChildItem -LiteralPath $plan.installDir -Force | Where-Object { $_.FullName -ne $previous }) | Remove-Item -Recurse -Force }
        @(Get-ChildItem -LiteralPath $previous -Force) | Move-Item -Destination $plan.installDir
        Remove-Item -LiteralPath $previous -Recurse -Force
        throw
    }
    Remove-Item -LiteralPath $previous -Recurse -Force
    Write-Result "ok $($plan.version)"
}
catch {
    Write-Result "failed: ZenneLor couldn't install version $($plan.version) in $($plan.installDir): $($_.Exception.Message)"
}

# ZenneLor starts again, updated or not: the next launch tells the player how it went. An elevated helper
# starts it through Explorer, so that it runs as the player rather than as administrator.
$exe = Join-Path $plan.installDir $plan.exeName
Write-Log "Starting $exe."
if ($plan.elevated) {
    Start-Process -FilePath 'explorer.exe' -ArgumentList "`"$exe`""
}
else {
    Start-Process -FilePath $exe -WorkingDirectory $plan.installDir
}
