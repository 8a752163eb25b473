# Placeholder Field Maintenance script served by the cloud stand-in; nothing runs it here.
$maintScriptVersion = "1.0.0.0"
Write-Output "Field maintenance placeholder"
