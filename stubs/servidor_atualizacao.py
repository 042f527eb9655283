# Substituto do servidor de atualização: escreve manifest.json (versão, e caminho, tamanho e
# SHA-256 de cada arquivo em atualizacao/files/) e serve a pasta atualizacao/ em
# http://127.0.0.1:8091 com o servidor estático do próprio Python.
import hashlib
import json
import os
import sys

pasta = os.path.join(os.path.dirname(os.path.abspath(__file__)), "atualizacao")
raiz = os.path.join(pasta, "files")
arquivos = []
for atual, _, nomes in sorted(os.walk(raiz)):
    for nome in sorted(nomes):
        with open(os.path.join(atual, nome), "rb") as f:
            dados = f.read()
        rel = os.path.relpath(os.path.join(atual, nome), raiz).replace(os.sep, "/")
        arquivos.append({"path": rel, "size": len(dados), "sha256": hashlib.sha256(dados).hexdigest()})
with open(os.path.join(pasta, "manifest.json"), "w") as f:
    json.dump({"version": "1.0.0", "files": arquivos}, f, indent=1)
os.execvp(sys.executable, [sys.executable, "-m", "http.server", "8091", "--bind", "127.0.0.1", "--directory", pasta])
