#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where it is missing, starts it and loads the schema.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for _ in $(seq 30); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
mariadb < "$here/schema.sql"
echo "MariaDB is up with the HealthCare and HL7_Platform schema."
