#!/bin/bash
# Starts each program with the stand-ins it needs; everything it makes lives in run/ (see README).
#   stubs/start.sh server [MSI_EXIT_CODE]   content, statistics and log server on 127.0.0.1:18080
#   stubs/start.sh downloader [ARGS]        Downloader.exe under Xvfb
#   stubs/start.sh commonapp NAME [ARGS]    the Downloader as NAME.exe (Title_appId_source), CommonApp on
#   stubs/start.sh dalvator [ARGS]          DalvaTor.exe under mono-service (SIGTERM stops it)
#   stubs/start.sh service 128|129|shutdown [ARGS]   the service manager's commands, through ServiceHost
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/run"
bin() { echo "$ROOT/$1/bin/Debug/net48"; }
[ -f "$(bin 001_Downloader)/Downloader.exe" ] || dotnet build "$ROOT/tests/Tests.csproj" -v q -nologo >&2
# cmd.exe's stand-in is found on PATH by DalvaTor and opens URLs in the Browser stand-in ($BROWSER).
export USERPROFILE="$RUN/profile/systemprofile" PATH="$(bin stubs/msiexec):$RUN/cmd:$PATH" BROWSER="mono $(bin stubs/Browser)/Browser.exe"
mkdir -p "$USERPROFILE" "$RUN/cmd" && cp "$ROOT/stubs/cmd/cmd" "$RUN/cmd/cmd.exe"
# Mono starts C:\Windows\System32\cmd.exe from the working directory when it holds both the file of that
# name and C:/Windows/System32/cmd.exe.
windows_cmd() { mkdir -p C:/Windows/System32 && cp "$RUN/cmd/cmd.exe" C:/Windows/System32/ && cp "$RUN/cmd/cmd.exe" 'C:\Windows\System32\cmd.exe'; }
command="$1"
shift || true
case "$command" in
server)
    rm -rf "$RUN/content" && mkdir -p "$RUN/content/web/app1"
    cd "$RUN/content"
    mono "$(bin stubs/msiexec)/msiexec.exe" --pack BelvoTo.msi "${1:-0}" "$(bin stubs/Communicator)/Communicator.exe" "$(bin stubs/Communicator)/Common.dll"
    cp "$(bin stubs/Installer)/Installer.exe" NDP451-KB2858728-x86-x64-AllOS-ENU.exe
    echo '{"downloadUrl":"http://127.0.0.1:18080/BelvoTo.msi","downloadUrlx86":"http://127.0.0.1:18080/BelvoTo.msi","version":"1.2.0"}' > installer.json
    echo '{"ApkPackageName":"com.example.game","AppName":"Example Game","IconUrl":"http://127.0.0.1:18080/icon.png","GoogleAnalyticsId":"UA-1"}' > game.json
    sed 's/Example Game/Common App Game/' game.json > web/app1/game.json
    sed 's/Example Game/Default Game/' game.json > default.json
    head -c 4096 /dev/urandom > icon.png
    echo '<html><body>.NET Framework 4.5.1</body></html>' > dotnet.html
    exec mono "$(bin stubs/ContentServer)/ContentServer.exe" "$RUN/content" 18080 "$RUN/requests.log" ;;
downloader)
    # Copied when the build is newer, so a Downloader.exe.config edited in run/downloader stays.
    mkdir -p "$RUN/downloader" && cp -u "$(bin 001_Downloader)"/*.{exe,dll,config} "$RUN/downloader/"
    cd "$RUN/downloader" && windows_cmd
    exec xvfb-run -a mono Downloader.exe "$@" ;;
commonapp)
    # Under Mono the process's main module is the runtime, so the runtime is copied under the name.
    name="$1"
    shift
    mkdir -p "$RUN/commonapp" && cp "$(bin 001_Downloader)"/*.{exe,dll,config} "$RUN/commonapp/" && cp "$(readlink -f "$(which mono)")" "$RUN/commonapp/$name.exe"
    cd "$RUN/commonapp" && windows_cmd
    sed -i -e 's|"CommonApp" value="false"|"CommonApp" value="true"|' -e 's|:18080/game.json|:18080/{Source}/{AppId}/game.json|' Downloader.exe.config
    exec xvfb-run -a "./$name.exe" Downloader.exe "$@" ;;
dalvator)
    cd "$(bin 002_Common/src/DalvaTor)"
    exec xvfb-run -a mono-service --no-daemon -l:"$RUN/dalvator.lock" DalvaTor.exe "$@" ;;
service)
    # In a session of its own, whose programs (the Downloader that OnStart starts) keep the display till they end.
    cd "$RUN"
    exec xvfb-run -a setsid -w bash -c 'mono "$@"; while pgrep -s 0 mono > /dev/null; do sleep 1; done' service \
        "$(bin stubs/ServiceHost)/ServiceHost.exe" "$(bin 002_Common/src/DalvaTor)/DalvaTor.exe" "$@" ;;
*)
    sed -n '2,8p' "$0"
    exit 2 ;;
esac
