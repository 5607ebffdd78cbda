#!/usr/bin/env bash
# Setup shared by the start scripts, the tests and CI: starts MariaDB on 127.0.0.1:3306 and slapd on
# 127.0.0.1:389 with their data in run/, loads the schema and the directory's fixture afresh and
# writes the installation's configuration for this machine, as an installer would (Mono registry
# values, Database\Venom.luci, Config\appConfig.xml), every password encrypted through the project's
# own SecurePassword. Needs the portal built (its bin/LDAPAuth.dll).
# It also starts the SMTP catcher on 127.0.0.1:2525 (mail lands in run/mail), with a certificate made
# here and trusted by Mono through cert-sync in run/xdg (processes run with XDG_CONFIG_HOME=run/xdg),
# and copies the Office 365 tenant file to run/tenant.json (O365_TENANT).
#   scripts/setup.sh          start what is not running, reload the data, write the configuration
#   scripts/setup.sh stop     stop MariaDB, slapd and the SMTP catcher
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN="$ROOT/run"
export MONO_REGISTRY_PATH="$RUN/registry" MONO_IOMAP=all
DB_NAME=selfservice DB_USER=portal DB_PASSWORD=portal-db-password
SOCKET="$RUN/mariadb.sock"
WEBROOT="$ROOT/001_LDAPAuth/src/LDAPAuth"

db() { mariadb --no-defaults --socket="$SOCKET" -uroot "$@"; }

if [ "${1:-}" = stop ]; then
  [ -S "$SOCKET" ] && mariadb-admin --no-defaults --socket="$SOCKET" -uroot shutdown || true
  [ -f "$RUN/slapd.pid" ] && kill "$(cat "$RUN/slapd.pid")" 2>/dev/null || true
  [ -f "$RUN/smtp.pid" ] && kill "$(cat "$RUN/smtp.pid")" 2>/dev/null || true
  exit 0
fi

mkdir -p "$RUN"
if ! mariadb-admin --no-defaults --socket="$SOCKET" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$RUN/mariadb/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$RUN/mariadb" --user=root --auth-root-authentication-method=normal \
      --skip-test-db >"$RUN/mariadb-install.log" 2>&1
  fi
  mariadbd --no-defaults --datadir="$RUN/mariadb" --socket="$SOCKET" --pid-file="$RUN/mariadb.pid" --user=root \
    --port=3306 --bind-address=127.0.0.1 --skip-name-resolve --lower-case-table-names=0 \
    --sql-mode=STRICT_TRANS_TABLES,NO_BACKSLASH_ESCAPES,NO_ENGINE_SUBSTITUTION --log-error="$RUN/mariadb.log" &
  for _ in $(seq 60); do mariadb-admin --no-defaults --socket="$SOCKET" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
fi

db -e "DROP DATABASE IF EXISTS $DB_NAME; CREATE DATABASE $DB_NAME CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
  GRANT ALL ON $DB_NAME.* TO '$DB_USER'@'127.0.0.1';"
db "$DB_NAME" < "$WEBROOT/Database/schema.sql"

# The directory: slapd with a fresh copy of the fixture.
[ -f "$RUN/slapd.pid" ] && kill "$(cat "$RUN/slapd.pid")" 2>/dev/null && sleep 0.5 || true
rm -rf "$RUN/slapd-data" && mkdir -p "$RUN/slapd-data"
sed -e "s#@RUN@#$RUN#g" -e "s#@LDAP@#$ROOT/stubs/ldap#g" "$ROOT/stubs/ldap/slapd.conf" > "$RUN/slapd.conf"
slapd -f "$RUN/slapd.conf" -h "ldap://127.0.0.1:389/ ldap://[::1]:389/"
PWDLASTSET=$(( ($(date +%s) + 11644473600) * 10000000 ))
for _ in $(seq 40); do ldapsearch -x -H ldap://127.0.0.1:389 -b "" -s base >/dev/null 2>&1 && break; sleep 0.25; done
sed "s/@PWDLASTSET@/$PWDLASTSET/" "$ROOT/stubs/ldap/fixture.ldif" |
  ldapadd -x -H ldap://127.0.0.1:389 -D "cn=admin,dc=corp,dc=local" -w admin-directory-password >/dev/null

# The SMTP catcher, with a certificate for localhost that Mono trusts.
export XDG_CONFIG_HOME="$RUN/xdg"
if [ ! -f "$RUN/smtp/server.pem" ]; then
  mkdir -p "$RUN/smtp"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Local mail CA" -keyout "$RUN/smtp/ca.key" \
    -out "$RUN/smtp/ca.pem" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$RUN/smtp/server.key" -out "$RUN/smtp/server.csr" 2>/dev/null
  openssl x509 -req -in "$RUN/smtp/server.csr" -CA "$RUN/smtp/ca.pem" -CAkey "$RUN/smtp/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf "subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth") -out "$RUN/smtp/server.pem" 2>/dev/null
  cert-sync --quiet --user "$RUN/smtp/ca.pem" >/dev/null
fi
[ -f "$RUN/smtp.pid" ] && kill "$(cat "$RUN/smtp.pid")" 2>/dev/null || true
rm -rf "$RUN/mail"
python3 "$ROOT/stubs/smtp/catcher.py" 2525 "$RUN/mail" "$RUN/smtp/server.pem" "$RUN/smtp/server.key" >"$RUN/smtp.log" 2>&1 &
echo $! > "$RUN/smtp.pid"
cp "$ROOT/stubs/PowerShell/tenant.json" "$RUN/tenant.json"

# The configuration an installation holds, encrypted by the project's own code.
PORTAL_DIR="$RUN/portal/" SERVICE_DIR="$RUN/service"
mkdir -p "$PORTAL_DIR/Database" "$SERVICE_DIR/Config"
DIRECTORY_PASSWORD='Service#Pass1'
ENCRYPTED=$(set +o pipefail; csharp -r:"$WEBROOT/bin/LDAPAuth.dll" -e "
  print(LDAPAuth.Helper.SecurePassword.Encrypt(\"$DB_PASSWORD\"));
  print(LDAPAuth.Helper.SecurePassword.Encrypt(\"$DIRECTORY_PASSWORD\"));
  var portal = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\\Venom\\VenomMFA\");
  portal.SetValue(\"InstallationPath\", \"$PORTAL_DIR\");
  var service = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\\AD Self Service Portal\");
  service.SetValue(\"InstallPath\", \"$SERVICE_DIR\");
  portal.Flush();
  service.Flush();" 2>/dev/null | head -2) || true
DIRECTORY_ENCRYPTED=$(echo "$ENCRYPTED" | sed -n 2p)
ENCRYPTED=$(echo "$ENCRYPTED" | sed -n 1p)
[ -n "$DIRECTORY_ENCRYPTED" ] || { echo "setup: could not write the configuration" >&2; exit 1; }
# The domain controller an installation is set up with: the directory on this machine.
db "$DB_NAME" -e "CALL spInsLDAPAccounts('localhost', 'localhost', 'portal', '$DIRECTORY_ENCRYPTED', 'Corp', 'SECURE', 1, 1)" >/dev/null
cat > "$PORTAL_DIR/Database/Venom.luci" <<XML
<ArrayOfSettings><Developer><Server>127.0.0.1</Server><User>$DB_USER</User><Database>$DB_NAME</Database><Password>$ENCRYPTED</Password></Developer></ArrayOfSettings>
XML
cat > "$SERVICE_DIR/Config/appConfig.xml" <<XML
<AppSettings><DBServer>127.0.0.1</DBServer><Database>$DB_NAME</Database><DBUsername>$DB_USER</DBUsername><DBPassword>$ENCRYPTED</DBPassword></AppSettings>
XML
echo "setup: MariaDB on 127.0.0.1:3306 (database $DB_NAME), slapd on 127.0.0.1:389 (dc=corp,dc=local), SMTP catcher on 127.0.0.1:2525 (run/mail), configuration under $RUN"
