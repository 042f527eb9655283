using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JaldeZa
{
    // ================================================================
    //  Arquivo .ini (launcher.ini, Config.ini)
    //
    //  Seções e chaves sem diferença de maiúsculas, como no Windows.
    //  Salvar regrava o arquivo como estava: comentários, ordem, linhas e
    //  quebras de linha; só muda o valor gravado (ou acrescenta a chave).
    //  Lido e gravado byte a byte (Latin-1): o Config.ini é do jogo.
    // ================================================================
    internal sealed class IniDocument
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly List<string> _linhas = new List<string>();   // sem a quebra
        private readonly List<string> _quebras = new List<string>();  // "\r\n", "\n" ou "" na última
        public bool Alterado;

        // Arquivo ausente: documento vazio. Arquivo que não dá para ler: exceção.
        public static IniDocument Carregar(string caminho)
        {
            var ini = new IniDocument();
            if (!File.Exists(caminho)) return ini;
            string txt = File.ReadAllText(caminho, Latin1);
            int i = 0;
            while (i < txt.Length)
            {
                int fim = txt.IndexOf('\n', i);
                if (fim < 0) { ini._linhas.Add(txt.Substring(i)); ini._quebras.Add(""); break; }
                bool cr = fim > i && txt[fim - 1] == '\r';
                ini._linhas.Add(txt.Substring(i, fim - i - (cr ? 1 : 0)));
                ini._quebras.Add(cr ? "\r\n" : "\n");
                i = fim + 1;
            }
            return ini;
        }

        public string Ler(string secao, string chave, string padrao)
        {
            int i = AcharChave(secao, chave);
            if (i < 0) return padrao;
            string l = _linhas[i];
            return l.Substring(l.IndexOf('=') + 1).Trim();
        }

        public int LerInt(string secao, string chave, int padrao)
        {
            int v;
            return int.TryParse(Ler(secao, chave, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : padrao;
        }

        public void Gravar(string secao, string chave, string valor)
        {
            int i = AcharChave(secao, chave);
            if (i >= 0)
            {
                string l = _linhas[i];
                int igual = l.IndexOf('=');
                string resto = l.Substring(igual + 1);
                if (resto.Trim() == valor) return;
                // mantém a chave como estava escrita e o espaço depois do "="
                _linhas[i] = l.Substring(0, igual + 1) + resto.Substring(0, resto.Length - resto.TrimStart().Length) + valor;
                Alterado = true;
                return;
            }

            int s = AcharSecao(secao);
            if (s < 0)
            {
                Inserir(_linhas.Count, "[" + secao + "]");
                s = _linhas.Count - 1;
            }
            // a chave nova entra depois da última linha não vazia da seção
            int pos = s + 1, fimSecao = s;
            for (; pos < _linhas.Count && !EhSecao(_linhas[pos]); pos++)
                if (_linhas[pos].Trim().Length > 0) fimSecao = pos;
            Inserir(fimSecao + 1, chave + "=" + valor);
            Alterado = true;
        }

        public void Salvar(string caminho)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _linhas.Count; i++) sb.Append(_linhas[i]).Append(_quebras[i]);
            File.WriteAllText(caminho, sb.ToString(), Latin1);
        }

        private void Inserir(int pos, string linha)
        {
            // a linha nova usa a quebra do próprio arquivo
            string quebra = _quebras.Count > 0 && _quebras[0].Length > 0 ? _quebras[0] : "\r\n";
            if (pos > 0 && _quebras[pos - 1].Length == 0) _quebras[pos - 1] = quebra;
            _linhas.Insert(pos, linha);
            _quebras.Insert(pos, quebra);
        }

        private static bool EhSecao(string linha)
        {
            string t = linha.Trim();
            return t.StartsWith("[") && t.IndexOf(']') > 0;
        }

        private int AcharSecao(string secao)
        {
            for (int i = 0; i < _linhas.Count; i++)
            {
                string t = _linhas[i].Trim();
                if (EhSecao(t) && string.Equals(t.Substring(1, t.IndexOf(']') - 1).Trim(), secao, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private int AcharChave(string secao, string chave)
        {
            int s = AcharSecao(secao);
            if (s < 0) return -1;
            for (int i = s + 1; i < _linhas.Count && !EhSecao(_linhas[i]); i++)
            {
                string t = _linhas[i].TrimStart();
                int igual = t.IndexOf('=');
                if (igual > 0 && !t.StartsWith(";") && !t.StartsWith("#")
                    && string.Equals(t.Substring(0, igual).Trim(), chave, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
