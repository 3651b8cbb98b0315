#!/usr/bin/env bash
# Builds the Minecraft server stand-in: src/Server.java into server.jar (Java 17), in this folder.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf out server.jar
javac --release 17 -d out src/Server.java && jar cfe server.jar Server -C out .
