#!/usr/bin/env bash
# Inicia o launcher com os substitutos de stubs/: compila o que falta, sobe o servidor de
# atualização (8091) e o do jogo (44405) em 127.0.0.1 se não estiverem no ar, põe stubs/ no
# PATH (explorer.exe) e abre o launcher com stubs/launcher.ini; sem tela, sob xvfb-run.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
mkdir -p stubs/atualizacao/files
[ -f stubs/atualizacao/files/main.exe ] || mcs -nologo -out:stubs/atualizacao/files/main.exe stubs/jogo/Jogo.cs
no_ar() { python3 -c "import socket; socket.create_connection(('127.0.0.1', $1), 1)" 2>/dev/null; }
no_ar 8091 || { nohup python3 stubs/servidor_atualizacao.py >/tmp/servidor_atualizacao.log 2>&1 & }
no_ar 44405 || { nohup python3 stubs/servidor_jogo.py >/tmp/servidor_jogo.log 2>&1 & }
sleep 1
export PATH="$PWD/stubs:$PATH"
if [ -n "$DISPLAY" ]; then exec mono src/bin/Debug/net48/launcher.exe --ini stubs/launcher.ini "$@"
else exec xvfb-run -a mono src/bin/Debug/net48/launcher.exe --ini stubs/launcher.ini "$@"; fi
