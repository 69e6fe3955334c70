#!/usr/bin/env bash
# 串口线路替身：socat 建一个虚拟串口（默认 /dev/ttyUSB9），另一端接集线器替身 stubs/hub；
# 预加载 pty 垫片 stubs/ptyshim.c 后运行给定命令（无显示时经 xvfb-run -a），命令结束后停掉 socat。
# 不带命令时经启动器 stubs/launcher 启动程序。
set -euo pipefail
cd "$(dirname "$0")/.."
port=${HUB_PORT:-/dev/ttyUSB9}

mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
dotnet build stubs/hub -nologo -v q
dotnet build stubs/launcher -nologo -v q
[ $# -gt 0 ] || set -- mono stubs/launcher/bin/Debug/net48/Launcher.exe

socat pty,raw,echo=0,link="$port" EXEC:"mono stubs/hub/bin/Debug/net48/Hub.exe" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
for _ in $(seq 50); do [ -e "$port" ] && break; sleep 0.1; done
# 保持从端打开：程序关闭串口后 pty 不挂断，socat 不退出
exec 3<>"$port"

export HUB_PORT=$port LD_PRELOAD=$PWD/stubs/bin/ptyshim.so
[ -n "${DISPLAY:-}" ] || set -- xvfb-run -a "$@"
"$@"
