# Substituto do servidor do jogo: só aceita conexões TCP em 127.0.0.1:44405, para o
# launcher medir o ping e mostrar "Servidor online".
import socket

servidor = socket.create_server(("127.0.0.1", 44405))
while True:
    conexao, _ = servidor.accept()
    conexao.close()
