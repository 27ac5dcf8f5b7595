#!/usr/bin/env bash
# Starts the web site (nginx in front of fastcgi-mono-server4) and the stand-ins the project runs against.
# Settings:
PORT=${CARDIOLOG_PORT:-8080}          # the web site, http://127.0.0.1:$PORT/
FASTCGI_PORT=${CARDIOLOG_FASTCGI_PORT:-9090}
LDAP_PORT=${CARDIOLOG_LDAP_PORT:-3890}    # the directory (Active Directory stand-in), ldap://127.0.0.1:$LDAP_PORT/
SQL_PORT=1433                          # the SQL Server stand-in (the configs' connection strings name it)
OFFSITE_PORT=8091                      # the offsite collector stand-in, http://127.0.0.1:8091/offsite.aspx
CATEGORY_PORT=8092                     # the category source stand-in, http://127.0.0.1:8092/ (the CategoryAgent seed names it)
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
cd "$ROOT"   # relative paths in the web parts' settings (logFilePath, ...) are relative to the repository
mkdir -p "$RUN/nginx-tmp"
export MONO_IOMAP=all
export PATH="$ROOT/stubs:$PATH"   # stubs/sc stands in for Windows' sc (the web site and the services control services with it)

# start NAME COMMAND...: runs the command in the background, its pid in .run/NAME.pid, its output in .run/NAME.log
start() {
	local name=$1; shift
	nohup "$@" > "$RUN/$name.log" 2>&1 &
	echo $! > "$RUN/$name.pid"
}

# wait_port PORT: waits until something listens on 127.0.0.1:PORT
wait_port() {
	for i in $(seq 1 120); do
		(exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
		sleep 0.5
	done
	echo "nothing listens on port $1" >&2; return 1
}

# Active Directory stand-in: OpenLDAP slapd with its own config folder .run/slapd, loaded afresh at each start with
# stubs/Directory/corp.ldif (schema stubs/Directory/ad.schema), listening on a socket only; in front of it
# stubs/Directory/ldapfront.py answers on ldap://127.0.0.1:$LDAP_PORT/ and maps AD bind names (CORP\user) to DNs.
SLAPD="$RUN/slapd"
rm -rf "$SLAPD"; mkdir -p "$SLAPD/data"
cat > "$SLAPD/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $ROOT/stubs/Directory/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=corp,dc=example"
directory $SLAPD/data
EOF
slapadd -q -f "$SLAPD/slapd.conf" -l "$ROOT/stubs/Directory/corp.ldif"
start slapd /usr/sbin/slapd -d 0 -f "$SLAPD/slapd.conf" -h "ldapi://$(echo "$SLAPD/ldapi" | sed 's|/|%2F|g')"
for i in $(seq 1 40); do [ -S "$SLAPD/ldapi" ] && break; sleep 0.25; done
start ldapfront /usr/bin/python3 "$ROOT/stubs/Directory/ldapfront.py" $LDAP_PORT "$SLAPD/ldapi" "$ROOT/stubs/Directory/corp.ldif"
wait_port $LDAP_PORT

# the SQL Server stand-in; the CardioLog database is loaded from the schema when it does not exist yet
SQL_DATA="$RUN/sqldata"
mkdir -p "$SQL_DATA"
SCRIPT=""
[ -f "$SQL_DATA/cardiolog.db" ] || SCRIPT="--script CardioLog $ROOT/CardioLog.API/Database/CardioLog.sql"
start sqlserver mono "$ROOT/stubs/SqlServer/bin/Debug/SqlServer.exe" --port $SQL_PORT --data "$SQL_DATA" $SCRIPT
wait_port $SQL_PORT

# offsite collector stand-in (stubs/Offsite/offsite.py): a remote event collector keeping URL groups and events in
# .run/offsite.db, answering the URL-mapping pages and the OffsiteAgent handler at http://127.0.0.1:$OFFSITE_PORT/offsite.aspx
start offsite /usr/bin/python3 "$ROOT/stubs/Offsite/offsite.py" $OFFSITE_PORT "$RUN/offsite.db"
wait_port $OFFSITE_PORT

# category source stand-in (stubs/CategorySource): a user-category application of type "AD Categories" on
# http://127.0.0.1:$CATEGORY_PORT/ that answers the CategoryAgent handler's key handshake and serves stubs/CategorySource/categories.xml
start categorysource mono "$ROOT/stubs/CategorySource/bin/Debug/CategorySource.exe" $CATEGORY_PORT "AD Categories" "$ROOT/stubs/CategorySource/categories.xml"
wait_port $CATEGORY_PORT

# SharePoint server stand-in, the parts the configuration wizard reads: the registry values of a SharePoint 2007 (MOSS)
# install in Mono's registry (HKEY_LOCAL_MACHINE in .run/registry, MONO_REGISTRY_PATH), its config database's
# connection string, and its TEMPLATE folder .run/SharePoint/12/TEMPLATE, made afresh with a CORE.JS in LAYOUTS/1033
# and LAYOUTS/1036. The code reaches the folder through the admin share \\<machine>\<Location>TEMPLATE it builds from
# the registry's Location, which Mono maps to /<machine>/<Location>...: so Location climbs out of /<machine> with ..\
export MONO_REGISTRY_PATH="$RUN/registry"
rm -rf "$RUN/SharePoint"
for lcid in 1033 1036; do mkdir -p "$RUN/SharePoint/12/TEMPLATE/LAYOUTS/$lcid"; cp "$ROOT/stubs/SharePoint/CORE.JS" "$RUN/SharePoint/12/TEMPLATE/LAYOUTS/$lcid/"; done
SP_LOCATION="..$(echo "$RUN/SharePoint/12/" | tr / '\\')"
csharp -e "var wss = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0\"); wss.SetValue(\"SharePoint\", \"Installed\"); wss.SetValue(\"Version\", \"12.0.0.6421\"); wss.SetValue(\"Location\", @\"$SP_LOCATION\"); wss.CreateSubKey(@\"Secure\ConfigDb\").SetValue(\"dsn\", \"Data Source=127.0.0.1,1433;Initial Catalog=SharePoint_Config;Integrated Security=True;Enlist=False\"); Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\Office Server\12.0\").SetValue(\"InstallPath\", @\"C:\Program Files\Microsoft Office Servers\12.0\");"

# web applications: virtual path -> site root
APPS="/ValvaRo:$ROOT/SPSAgent/web"
APPS="$APPS,/CardioLogAPI:$ROOT/DalteRel/web"
APPS="$APPS,/EventCollector:$ROOT/ValvaRo/web"
APPS="$APPS,/ADTree:$ROOT/ADTree/web"
APPS="$APPS,/adtree:$ROOT/ADTree/web"    # IIS ignores case in paths; the AD agent asks for its URL lower-cased
APPS="$APPS,/CardioLogLite:$ROOT/CardioLog/web"
APPS="$APPS,/SP2007Tree:$ROOT/SP2007Tree/web"
for d in DalteRel ValvaRo ADTree CardioLog SP2007Tree; do mkdir -p "$ROOT/$d/web"; done

# fastcgi-mono-server4 runs from a copy whose config keeps the process up when a thread throws, as .NET's legacy
# policy does: Mono's LDAP client throws on its reader thread when a directory connection is closed.
mkdir -p "$RUN/fastcgi"
cp /usr/lib/mono/4.5/fastcgi-mono-server4.exe "$RUN/fastcgi/"
echo '<configuration><dllmap dll="fpm_helper" target="libfpm_helper.so"/><runtime><legacyUnhandledExceptionPolicy enabled="1"/></runtime></configuration>' > "$RUN/fastcgi/fastcgi-mono-server4.exe.config"
start fastcgi mono "$RUN/fastcgi/fastcgi-mono-server4.exe" /applications="$APPS" /socket=tcp:127.0.0.1:$FASTCGI_PORT /printlog=true
sed -e "s|@RUN@|$RUN|g" -e "s|@PORT@|$PORT|g" -e "s|@FASTCGI_PORT@|$FASTCGI_PORT|g" "$ROOT/nginx.conf" > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN"
wait_port $FASTCGI_PORT
wait_port $PORT
echo "started: http://127.0.0.1:$PORT/"

# SMTP stand-in: Debian's aiosmtpd (not the python3 first on PATH) on 127.0.0.1:2525; its default handler prints
# every mail it receives, into .run/smtp.log
start smtp /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525
wait_port 2525

# SharePoint stand-in: the farm's config database and two content databases in the SQL stand-in, holding a made-up
# portal (stubs/SharePoint/*.sql, loaded by stubs/SharePoint/Load.cs when they have no tables yet); the SP2007Tree
# adaptor (SP2007Tree) reads them.
mkdir -p "$RUN/TreeCache"
SHAREPOINT_SQL="$ROOT/stubs/SharePoint" csharp -r:System.Data "$ROOT/stubs/SharePoint/Load.cs"
echo "loaded: SharePoint stand-in databases"

# the scheduling service (CardioLog.Services) and the diagnostics service (CardioLog.System.Monitoring.Services), started as stubs/sc starts them: under mono-service,
# working directory their bin folders (the handlers' DLL path is relative to it), lock files and output in .run/
# (scheduler.*, diagnostics.*). Their log folder, setting Maintenance/LogFilesPath, is .run/Logs/ (the handlers and the
# console read the same setting); the diagnostics service polls the status feed on the schedule of its
# CardioLog.System.Monitoring.Services.exe.config. The report scheduler's temp images folder (its seeded tempImagesDir)
# is CardioLog/web/TempImages/.
mkdir -p "$RUN/Logs" "$ROOT/CardioLog/web/TempImages"
csharp -r:System.Data -e "using (var c = new System.Data.SqlClient.SqlConnection(\"Data Source=127.0.0.1,1433;Initial Catalog=CardioLog;User ID=cardiolog;Password=cardiolog\")) { c.Open(); var s = new System.Data.SqlClient.SqlCommand(\"stp_settings_set\", c); s.CommandType = System.Data.CommandType.StoredProcedure; s.Parameters.AddWithValue(\"@section\", \"Maintenance\"); s.Parameters.AddWithValue(\"@key\", \"LogFilesPath\"); s.Parameters.AddWithValue(\"@value\", \"$RUN/Logs/\"); s.ExecuteNonQuery(); }"
sc start "CardioLog Lite Scheduling Service" > /dev/null
echo "started: SMTP 127.0.0.1:2525, scheduling service"
sc start "CardioLog Lite Diagnostics Service" > /dev/null
echo "started: diagnostics service"
