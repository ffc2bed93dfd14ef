# Source from anywhere: `. stubs/stubs.sh`. Builds the stand-in library from every stubs/native/*.c,
# installs it in stubs/native/bin under each DLL name the parts import, writes the Mono config that
# sends those imports there, and exports what a run needs (LD_LIBRARY_PATH, MONO_CONFIG and the
# state folder ST1_STUB_STATE, kept when already set).
ST1_STUBS_DIR="$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)"
ST1_STUBS_BIN="$ST1_STUBS_DIR/native/bin"
mkdir -p "$ST1_STUBS_BIN"
if gcc -shared -fPIC -O2 -Wall -o "$ST1_STUBS_BIN/libst1stub.so" "$ST1_STUBS_DIR"/native/*.c; then
    ST1_STUBS_DLLS="kernel32 setupapi advapi32 wtsapi32 userenv ST1DllInfo ST1DllTouchscreen"
    ST1_STUBS_MAPS=""
    for ST1_STUBS_DLL in $ST1_STUBS_DLLS; do
        ln -sf libst1stub.so "$ST1_STUBS_BIN/lib$ST1_STUBS_DLL.so"
        # i: matches any case (Advapi32.dll).
        ST1_STUBS_MAPS="$ST1_STUBS_MAPS	<dllmap dll=\"i:$ST1_STUBS_DLL.dll\" target=\"lib$ST1_STUBS_DLL.so\"/>
"
    done
    # Imports written as absolute Windows paths (005's and 006's ST1DllTouchscreen imports).
    for ST1_STUBS_DLL in ST1DllTouchscreen; do
        ST1_STUBS_MAPS="$ST1_STUBS_MAPS	<dllmap dll=\"i:C:\\Windows\\System32\\$ST1_STUBS_DLL.dll\" target=\"lib$ST1_STUBS_DLL.so\"/>
"
    done
    # Mono's own kernel32.dll block (a few memory functions) gives way to the stand-in.
    ST1_STUBS_MAPS="$ST1_STUBS_MAPS" awk '
        /<dllmap dll="i:kernel32.dll">/ { skip = 1; printf "%s", ENVIRON["ST1_STUBS_MAPS"]; next }
        skip && /<\/dllmap>/ { skip = 0; next }
        !skip' /etc/mono/config > "$ST1_STUBS_BIN/mono-config"
    export LD_LIBRARY_PATH="$ST1_STUBS_BIN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
    export MONO_CONFIG="$ST1_STUBS_BIN/mono-config"
    export ST1_STUB_STATE="${ST1_STUB_STATE:-$ST1_STUBS_BIN/state}"
    mkdir -p "$ST1_STUB_STATE"
    # --- 002's run under mono-service: once it and stubs/UpdateServer are built, the update-server
    # stand-in goes beside the exe and the exe config sends the server's URLs to it. Mono takes the
    # first prefix that matches in the order written (so "http" would win): the list starts afresh.
    ST1_SVC_BIN="$ST1_STUBS_DIR/../002_ST1SvcUpdateHelper/bin/Debug/net48"
    ST1_SVC_SERVER="$ST1_STUBS_DIR/UpdateServer/bin/Debug/net48/UpdateServer.dll"
    if [ -f "$ST1_SVC_BIN/ST1SvcUpdateHelper.exe" ] && [ -f "$ST1_SVC_SERVER" ]; then
        cp "$ST1_SVC_SERVER" "$ST1_SVC_BIN/"
        cat > "$ST1_SVC_BIN/ST1SvcUpdateHelper.exe.config" <<'ST1_SVC_CONFIG'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <system.net>
    <webRequestModules>
      <clear />
      <add prefix="https://osupdates.example/" type="UpdateServer.FolderWebRequestCreate, UpdateServer" />
    </webRequestModules>
  </system.net>
</configuration>
ST1_SVC_CONFIG
    fi
    # --- end of 002's part
else
    echo "stubs.sh: building the stand-in library failed" >&2
    false
fi
