#!/usr/bin/env bash
# Installs (when missing) and starts MariaDB, creates the test database and user,
# and exports RXEF_MYSQL the connection string that the tests and the example read.
# Source it:  . .ci/mariadb.sh
if ! command -v mysqld >/dev/null 2>&1; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server || return 1 2>/dev/null || exit 1
fi
if ! mysqladmin ping --silent >/dev/null 2>&1; then
    service mariadb start || return 1 2>/dev/null || exit 1
fi
mysql -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS rxef_test;
CREATE USER IF NOT EXISTS 'rxef'@'127.0.0.1' IDENTIFIED BY 'rxef_pw';
CREATE USER IF NOT EXISTS 'rxef'@'localhost' IDENTIFIED BY 'rxef_pw';
GRANT ALL PRIVILEGES ON rxef_test.* TO 'rxef'@'127.0.0.1';
GRANT ALL PRIVILEGES ON rxef_test.* TO 'rxef'@'localhost';
FLUSH PRIVILEGES;
SQL
export RXEF_MYSQL="Server=127.0.0.1;Port=3306;Database=rxef_test;Uid=rxef;Pwd=rxef_pw;SslMode=Disabled;AllowPublicKeyRetrieval=true"
