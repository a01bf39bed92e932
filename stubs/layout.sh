#!/usr/bin/env bash
# Lays out beside Daltabex.exe, in the folder given, what the central starts and reads: the stand-ins of this folder
# (built with Mono's mcs), GameIDs.xml, the APK placeholder and PathContainer.xml pointing DMX at this machine.
set -e
dir=$1
stubs=$(dirname "$0")

build() {
    mkdir -p "$dir/$(dirname "$2")"
    mcs -nologo -out:"$dir/$2" "$stubs/$1" "$stubs/StubConnection.cs" "$stubs/../src/Enums.cs"
}
build DetectionSoftware.cs DetectionSoftware/InteractiveSurfaceDetectionSoftware.exe
build ProjectorModule.cs BeamerModule/ProjectorModule.exe
build LocalMenu.cs LocalMenu/Daltabex.exe
build Game.cs Games/Pong/Pong.exe
for game in Games/Garden/Level1/Garden.exe Games/Garden/Level2/Garden.exe Games/DebugTool/DebugTool.exe CallibrationAid/CallibrationAid.exe; do
    mkdir -p "$dir/$(dirname "$game")"
    cp "$dir/Games/Pong/Pong.exe" "$dir/$game"
done

cp "$stubs/Daltabex.apk" "$dir/"
echo '<ArrayOfString><string>Pong</string><string>Garden</string><string>Level1</string><string>Level2</string><string>DebugTool</string></ArrayOfString>' > "$dir/GameIDs.xml"
echo '<PathContainer><DMXAddress>127.0.0.1:8089</DMXAddress></PathContainer>' > "$dir/PathContainer.xml"
