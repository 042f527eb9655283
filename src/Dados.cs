/*
 * Data types used by the update: Manifesto.Ler turns manifest.json into a list of ItemManifesto
 * entries. CacheHash keeps launcher.cache, a tab-separated record of size, UTC write ticks and
 * hash per relative path, and uses one lock because Atualizador calls it from parallel workers.
 * Progresso, Fase, StatusUpdate and ResultadoUpdate carry progress and the final outcome back to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JaldeZa
{
    // ================================================================
    //  manifest.json
    //
    //    version     versão publicada
    //    launcher    versão do launcher (só informativo)
    //    files       lista de { path, size, sha256, keep }
    //    keep=true   baixa só se o arquivo não existir
    // ================================================================
    internal sealed class ItemManifesto
    {
        public string Caminho; // relativo à pasta do cliente, com "/"
        public long Tamanho;
        public string Sha256;   // minúsculo
        public bool  Manter;    // keep=true: baixa só ausente, nunca sobrescreve
    }

    internal sealed class Manifesto
    {
        public string Versao = "";
        public string Launcher = "";
        public readonly List<ItemManifesto> Arquivos = new List<ItemManifesto>();

        /// <summary>
        /// Throws InvalidDataException when the root is not an object or "files" is missing or not
        /// a collection; malformed JSON makes the deserializer itself throw.
        /// </summary>
        public static Manifesto Ler(string json)
        {
            // JSON lido pelo serializador do próprio framework (System.Web.Script.Serialization).
            // Itens sem caminho ou sem hash são ignorados.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer
            { MaxJsonLength = int.MaxValue };
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object>, which is
            // why the root and each entry are cast to it.
            var raiz = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (raiz == null) throw new InvalidDataException("manifest.json inválido");

            var m = new Manifesto();
            object v;
            if (raiz.TryGetValue("version", out v) && v != null) m.Versao = v.ToString();
            if (raiz.TryGetValue("launcher", out v) && v != null) m.Launcher = v.ToString();

            if (!raiz.TryGetValue("files", out v) || !(v is System.Collections.IEnumerable))
                throw new InvalidDataException("manifest.json sem \"files\"");

            foreach (var o in (System.Collections.IEnumerable)v)
            {
                var f = o as Dictionary<string, object>;
                if (f == null) continue;
                var it = new ItemManifesto();
                object x;
                if (f.TryGetValue("path", out x)  && x != null) it.Caminho = x.ToString();
                // Convert.ToInt64 accepts the numeric types the serializer produces; a size that
                // is not a number throws and fails the whole manifest.
                if (f.TryGetValue("size", out x)  && x != null) it.Tamanho = Convert.ToInt64(x, CultureInfo.InvariantCulture);
                if (f.TryGetValue("sha256", out x) && x != null) it.Sha256 = x.ToString().ToLowerInvariant();
                // keep is honored only as a JSON boolean; a string such as "true" leaves Manter
                // false.
                if (f.TryGetValue("keep", out x)  && x is bool)  it.Manter = (bool)x;
                // Entries without a path or hash are dropped silently, while a missing size stays
                // 0.
                if (string.IsNullOrEmpty(it.Caminho) || string.IsNullOrEmpty(it.Sha256)) continue;
                m.Arquivos.Add(it);
            }
            return m;
        }

    }

    // ================================================================
    //  Cache de hash    evita recalcular o SHA-256 de cada arquivo a cada abertura.
    //
    //  Guarda (tamanho, data, hash) de cada arquivo já conferido: se tamanho e
    //  data não mudaram, o hash do cache continua valendo.
    //  Com Ignorar=true recalcula tudo, ignorando o cache.
    // ================================================================
    internal sealed class CacheHash
    {
        private readonly string _arquivo;
        public bool Ignorar;
        /// <summary>
        /// Keys are compared ignoring case, so "Data/x" and "data/x" share one entry.
        /// </summary>
        private readonly Dictionary<string, Item> _mapa =
            new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private readonly object _trava = new Object();

        private struct Item { public long Tamanho; public long Ticks; public string Hash; }

        /// <summary>
        /// Each line is path, size, ticks and hash separated by tabs; lines with a different field
        /// count or non-numeric numbers are skipped, and any read error empties the whole map.
        /// </summary>
        public CacheHash(string arquivo)
        {
            _arquivo = arquivo;
            try
            {
                if (!File.Exists(arquivo)) return;
                foreach (var l in File.ReadAllLines(arquivo, Encoding.UTF8))
                {
                    var p = l.Split('\t');
                    long tam, ticks;
                    if (p.Length != 4) continue;
                    if (!long.TryParse(p[1], out tam) || !long.TryParse(p[2], out ticks)) continue;
                    _mapa[p[0]] = new Item { Tamanho = tam, Ticks = ticks, Hash = p[3] };
                }
            }
            catch { _mapa.Clear(); }
        }

        /// <summary>
        /// The cached hash is returned only when both size and UTC write ticks match exactly;
        /// otherwise the file is hashed outside the lock, so several threads can hash at once, and
        /// the result is stored.
        /// </summary>
        public string Hash(string rel, string caminho)
        {
            var fi = new FileInfo(caminho);
            Item it;
            lock (_trava)
            {
                if (!Ignorar && _mapa.TryGetValue(rel, out it)
                    && it.Tamanho == fi.Length && it.Ticks == fi.LastWriteTimeUtc.Ticks)
                    return it.Hash;
            }
            var h = Atualizador.Sha256Arquivo(caminho);
            Guardar(rel, fi, h);
            return h;
        }

        public void Guardar(string rel, FileInfo fi, string hash)
        {
            // Refreshed so the stored size and time are those of the final file, not values read
            // earlier.
            fi.Refresh();   // a data muda quando o .part vira o arquivo final
            lock (_trava) _mapa[rel] = new Item { Tamanho = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Hash = hash };
        }

        public void Salvar()
        {
            try
            {
                var sb = new StringBuilder();
                lock (_trava)
                    foreach (var kv in _mapa)
                        sb.Append(kv.Key).Append('\t').Append(kv.Value.Tamanho).Append('\t')
                          .Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Hash).Append('\n');
                // Written to a .tmp file first, so a failure while writing leaves the previous
                // cache intact; DoJogador skips the .tmp extension, so this file is never compared
                // against the manifest.
                File.WriteAllText(_arquivo + ".tmp", sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(_arquivo)) File.Delete(_arquivo);
                File.Move(_arquivo + ".tmp", _arquivo);
            }
            catch (Exception e) { Log.Info("launcher.cache: " + e.Message); }
        }
    }

    // ================================================================
    internal enum Fase { Conectando, Verificando, Baixando, Concluido }

    internal sealed class Progresso
    {
        public Fase Fase;
        /// <summary>
        /// During Verificando, Atual is the number of files checked so far; during Baixando, it is
        /// the number of files completed.
        /// </summary>
        public int Atual, Total;          // arquivos
        public long Bytes, BytesTotal;    // baixados
        public string Arquivo;            // arquivo em curso
    }

    internal enum StatusUpdate { EmDia, Atualizou, Offline, Desligado, Erro }

    internal sealed class ResultadoUpdate
    {
        public StatusUpdate Status;
        public string Versao = "";
        public int Baixados;
        public bool LauncherNovo;        // chegou launcher.exe.new (efetiva no próximo reinício)
        public string Mensagem = "";
    }
}
