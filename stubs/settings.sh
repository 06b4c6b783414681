# Stand-in farm's settings, shared by the farm tool and the web host; each may be set beforehand.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export SP_FARM="${SP_FARM:-$root/.farm}"
export SP_HIVE="${SP_HIVE:-$SP_FARM/hive}"
export SP_USER="${SP_USER:-GALVATRO\\admin}"
export SP_FARM_ADMINS="${SP_FARM_ADMINS:-GALVATRO\\admin}"
export POWERSHELL_ENGINE="${POWERSHELL_ENGINE:-$root/stubs/PowerShellEngine/bin/Debug/PowerShellEngine.dll}"
bin="$root/stubs/FarmTool/bin/Debug"
if [ ! -f "$bin/FarmTool.exe" ]; then
  echo "Not built yet: run 'dotnet build GalvaTro.slnx' (or the test command) first." >&2
  exit 1
fi
