#!/usr/bin/env bash
# Builds all parts and runs all tests under Mono; ends with "N passed, N failed".
# Installs what is missing (Debian packages), starts MariaDB with its test database,
# the ODBC DSN, the kernel32 stand-in and the SQL Server stand-in (stubs/).
set -u
cd "$(dirname "$0")"
root=$PWD

need=""
for p in mono-complete xvfb xauth mariadb-server unixodbc odbc-mariadb gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null || exit 1
fi

service mariadb start >/dev/null || exit 1
mysql -u root <<'SQL' || exit 1
CREATE DATABASE IF NOT EXISTS proofs_test;
CREATE USER IF NOT EXISTS 'proofs'@'127.0.0.1' IDENTIFIED BY 'proofs_pw';
GRANT ALL ON proofs_test.* TO 'proofs'@'127.0.0.1';
SQL

dotnet build Proofs.slnx -nologo -v q || exit 1
mkdir -p build
gcc -shared -fPIC -O2 -o build/libkernel32.so stubs/kernel32/kernel32.c || exit 1
printf '[proofs_test]\nDriver=MariaDB Unicode\nServer=127.0.0.1\nDatabase=proofs_test\n' > build/odbc.ini
export LD_LIBRARY_PATH=$root/build ODBCINI=$root/build/odbc.ini MONO_IOMAP=all

mono stubs/TdsServer/bin/Debug/net48/TdsServer.exe 14330 "Server=127.0.0.1;Database=proofs_test;Uid=proofs;Pwd=proofs_pw;" > build/tds.log 2>&1 &
tds=$!
trap 'kill $tds 2>/dev/null' EXIT
for i in $(seq 50); do grep -q listening build/tds.log && break; sleep 0.2; done

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -parallel none 2>&1 | tee build/xunit.log
rc=${PIPESTATUS[0]}

summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' build/xunit.log | tail -1)
read total errors failed skipped <<< "$(echo "$summary" | grep -o '[0-9]\+' | tr '\n' ' ')"
passed=$(( ${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0} ))
echo "$passed passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ "$rc" -eq 0 ] && [ "$passed" -gt 0 ] && [ "${failed:-0}" -eq 0 ] && [ "${errors:-0}" -eq 0 ]
