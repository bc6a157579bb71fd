#!/bin/sh
# Post-MSI action of the example update (a shell script here): appends the DS_ variables it is
# started with to CustomInstall.txt in the product's folder (DS_DSTARGETDIR).
env | grep '^DS_' | sort >> "${DS_DSTARGETDIR:-.}/CustomInstall.txt"
