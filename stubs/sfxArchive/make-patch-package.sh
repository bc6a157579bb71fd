#!/bin/bash
# Makes a patch package (stand-in for the release step that joins PatchInstaller.exe with a 7-Zip
# self-extractor): the bytes of PatchInstaller.exe, the separator
# Constants.PatchArchiveSelfExtractingArchivePrefix, sfxArchive.exe, a tar of the folder's files
# (PatchDescription.xml, the .msp files, readme, CustomInstall.bat) together with what the
# installer copy MergedPatchInstaller.exe needs to run on its own (the assemblies, its .exe.config
# made from PatchInstaller.exe.config, the .dll.config files and the native .so stand-ins), and
# the tar's length in 8 bytes (little-endian).
# Usage: make-patch-package.sh <folder> <PatchInstaller build output> <sfxArchive.exe> <package.exe>
set -euo pipefail
folder=$1 bin=$2 sfx=$3 package=$4
stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
mkdir "$stage/files"
cp -p "$folder"/* "$bin"/*.dll "$bin"/*.dll.config "$bin"/*.so "$stage/files/"
cp -p "$bin/PatchInstaller.exe.config" "$stage/files/MergedPatchInstaller.exe.config"
(cd "$stage/files" && tar --format=ustar --owner=0 --group=0 -cf "$stage/archive.tar" *)
{
    cat "$bin/PatchInstaller.exe"
    printf '%s' '#torneTecPatchArchive:SelfExtractingArchive#'
    cat "$sfx" "$stage/archive.tar"
    perl -e 'print pack("Q<", $ARGV[0])' "$(stat -c %s "$stage/archive.tar")"
} > "$package"
