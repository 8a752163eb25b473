#!/usr/bin/env bash
# Starts the Field Controller here, off Windows, with its stand-ins: the cloud stand-in on
# 127.0.0.1:5080, the database connector stand-in on 127.0.0.1:49189, and the state of the registry, service control manager, Task Scheduler and DPAPI
# stand-ins in a run folder (default run/, seeded from stubs/seed on first use). Arguments go to the
# program (--DoNotUpdate, --DoNotMonitorServices). With EXAMPLE=Reports the reports example runs in
# the program's place. Ctrl-C stops them all.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$(mkdir -p "${RUN_FOLDER:-$root/run}" && cd "${RUN_FOLDER:-$root/run}" && pwd)
for file in "$root"/stubs/seed/*.json; do
  [ -f "$run/$(basename "$file")" ] || cp "$file" "$run/"
done
export FIELD_SERVICES_FILE="$run/services.json" FIELD_TASKS_FILE="$run/tasks.json" FIELD_DPAPI_KEY_FILE="$run/dpapi.key"
export StandIns__RegistryFile="$run/registry.json" StandIns__SpecialFoldersRoot="$run/folders"
dotnet build "$root/FieldController.sln" -v q -nologo
dotnet run --no-build --project "$root/stubs/FieldManagementApi" -- --urls http://127.0.0.1:5080 --StateFolder "$run/cloud" &
dotnet run --no-build --project "$root/stubs/DatabaseConnector" -- --urls https://127.0.0.1:49189 --StateFile "$run/database-connector.json" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for port in 5080 49189; do
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.5; done
done
cd "$run"
if [ -n "${EXAMPLE:-}" ]; then
  dotnet "$root/examples/$EXAMPLE/bin/Debug/net10.0/$EXAMPLE.dll" "$@"
else
  dotnet "$root/FieldController/bin/Debug/net10.0/Ellera.Platform.FieldManagement.OnSite.FieldController.dll" "$@"
fi
