#!/bin/sh
# 블루투스 라디오 대역을 gcc 로 만든다: Mono 가 ws2_32.dll, bthprops.cpl, kernel32.dll 대신 찾는 세 이름.
# 세 파일 모두 같은 소스(모든 함수)다: Mono 의 /etc/mono/config 는 kernel32.dll 을 __Internal 로 돌려,
# CloseHandle 을 이미 열린 libbthprops.cpl.so 에서 찾는다.
# 쓰기: LD_LIBRARY_PATH=stubs/bluetooth mono src/bin/Debug/net48/milaVik.exe
set -e
cd "$(dirname "$0")"
for name in ws2_32 bthprops.cpl kernel32; do
    gcc -shared -fPIC -fvisibility=hidden -O2 -Wall -Wextra -o "lib$name.so" btstub.c
done
