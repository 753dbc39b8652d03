# Stand-in for the installer script that the download server hands out; signed with a throwaway key, not the maker's.
param([switch]$Install)
if ($Install) { Write-Output "stand-in installer: nothing to install" }
exit 0
