#!/usr/bin/env bash
# Validates every entry point that Renderer.cs compiles from Shaders.hlsl with glslang's HLSL
# front end, once per macro set the renderer passes (MSAA=1 with 4 or 2 samples, MSAA=0 with 1).
# Exits non-zero if any entry fails. Usage: bash check-shaders.sh [path/to/Shaders.hlsl]
set -u
file="${1:-$(dirname "$0")/Shaders.hlsl}"

if ! command -v glslangValidator >/dev/null 2>&1; then
    apt-get install -y glslang-tools >/dev/null || { apt-get update && apt-get install -y glslang-tools; } || exit 1
fi

vertex="FullscreenVS MeshVS PointVS AxisVS ArrowVS EdgeVS FlagVS CubeVS"
pixel="BackgroundPS MeshPS WirePS PointPS CompositePS AxisPS ArrowPS EdgePS HiddenEdgePS FlagPS CubePS PartIdPS OitPS OitCompositePS"
failed=0
for macros in "-DMSAA=1 -DSAMPLES=4" "-DMSAA=1 -DSAMPLES=2" "-DMSAA=0 -DSAMPLES=1"; do
    for entry in $vertex $pixel; do
        stage=frag
        [[ $entry == *VS ]] && stage=vert
        # -D: HLSL input; -V: SPIR-V generation, which glslang needs for HLSL (output discarded).
        # shellcheck disable=SC2086
        if ! out=$(glslangValidator -V -D $macros -e "$entry" -S "$stage" -o /dev/null "$file" 2>&1); then
            echo "FAIL $entry ($stage, $macros)"
            echo "$out"
            failed=1
        fi
    done
done
[[ $failed == 0 ]] && echo "Shaders.hlsl: all entry points pass"
exit $failed
