// Substituto do jogo (main.exe): lê ServerIP e ServerPort de [Connect] no Config.ini da pasta
// de trabalho, escreve os dois em jogo.txt na mesma pasta e sai.
using System;
using System.IO;

static class Jogo
{
    static void Main()
    {
        string secao = "", ip = "", porta = "";
        if (File.Exists("Config.ini"))
            foreach (string linha in File.ReadAllLines("Config.ini"))
            {
                string t = linha.Trim();
                int igual = t.IndexOf('=');
                if (t.StartsWith("[")) secao = t.Trim('[', ']').Trim();
                else if (igual > 0 && secao.Equals("Connect", StringComparison.OrdinalIgnoreCase))
                {
                    string chave = t.Substring(0, igual).Trim(), valor = t.Substring(igual + 1).Trim();
                    if (chave.Equals("ServerIP", StringComparison.OrdinalIgnoreCase)) ip = valor;
                    if (chave.Equals("ServerPort", StringComparison.OrdinalIgnoreCase)) porta = valor;
                }
            }
        File.WriteAllText("jogo.txt", "ServerIP=" + ip + "\nServerPort=" + porta + "\n");
    }
}
