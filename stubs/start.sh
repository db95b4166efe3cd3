#!/bin/sh
# Starts the stand-ins for the hosts this machine lacks, then runs the command given to it, if any:
# the parental API server (server.py) at https://parental.service.example on this machine, binfmt
# so that .exe files start as on Windows, and without a display, Xvfb; trayer for the tray icon.
here=$(cd "$(dirname "$0")" && pwd)
api=/var/lib/parental-api
mkdir -p $api
[ -f $api/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=parental.service.example \
  -addext subjectAltName=DNS:parental.service.example -keyout $api/key.pem -out $api/cert.pem 2>/dev/null
cert-sync --quiet --user $api/cert.pem
grep -q ' parental.service.example' /etc/hosts || echo '127.0.0.1 parental.service.example' >> /etc/hosts
[ -e /proc/sys/fs/binfmt_misc/register ] || mount -t binfmt_misc binfmt_misc /proc/sys/fs/binfmt_misc
update-binfmts --enable cli 2>/dev/null
# A second server finds port 443 taken and ends.
python3 "$here/server.py" >> $api/server.log 2>&1 &
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 &
fi
for i in 1 2 3 4 5 6 7 8 9 10; do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 1; done
pgrep -x trayer >/dev/null || trayer --edge top >/dev/null 2>&1 &
sleep 1
[ $# -eq 0 ] || exec "$@"
