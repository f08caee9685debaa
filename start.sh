#!/usr/bin/env bash
# Starts the built monitor here as it runs on its Windows server: the service-manager stand-in's status
# folder with both services Running, the local mail server of stubs/ with App.config's port and login,
# and Mono's local event log holding the AD LDS instance's log. Everything it keeps lies under run/.
set -e
cd "$(dirname "$0")"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
run=$PWD/run
mkdir -p "$run/services" "$run/eventlog"
for service in GalteMexAuthenticationService ADAM_GalteMex; do
  [ -f "$run/services/$service" ] || echo Running > "$run/services/$service"
done
export SERVICE_STATUS_DIR=$run/services MONO_EVENTLOG_TYPE=local:$run/eventlog
csharp -e 'if (!System.Diagnostics.EventLog.SourceExists("ADAM [GalteMex]")) System.Diagnostics.EventLog.CreateEventSource("ADAM [GalteMex]", "ADAM (GalteMex)");'
exec 3< <(/usr/bin/python3 stubs/smtp_server.py "$(setting SmtpPort)" "$(setting SmtpUsername)" "$(setting SmtpPassword)" "$run/mail")
trap 'kill $!' EXIT
read -r ready <&3  # the mail server's line once it listens; none ends the start
echo "$ready"
cd src/bin/Debug/net48
mono VellaNo.exe
