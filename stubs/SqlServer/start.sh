#!/usr/bin/env bash
# Starts MariaDB when it isn't running, loads the gateway database (schema.sql), builds the SQL Server stand-in
# and starts it in the background on 127.0.0.1 at the port given (14330 when none is).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-14330}
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mariadb < "$here/schema.sql"
dotnet build "$here/SqlServer.csproj" -nologo -v q
nohup mono "$here/bin/Debug/net48/SqlServer.exe" "$port" > "$here/bin/stand-in.log" 2>&1 &
for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
    sleep 0.1
done
echo "the SQL Server stand-in did not start; see $here/bin/stand-in.log" >&2
exit 1
