/*
 * Brings the client folder in line with the server's manifest.json. Executar downloads the
 * manifest, checks every listed file in parallel against its size and SHA-256, and uses CacheHash
 * to skip rehashing files whose size and date have not changed. It then downloads the mismatched
 * files over up to four parallel connections. Each download streams into a .part file while being
 * hashed, and the destination is only replaced once size and hash match the manifest. Progress
 * goes out through the Progresso event from worker threads, fed by the shared _bytes and _feitos
 * counters, which is why they are only touched with Interlocked. The running launcher executable
 * is never overwritten; its new version is written beside it as exe + ".new".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZa
{
    internal sealed class Atualizador
    {
        /// <summary>
        /// Baixar rethrows after this many failed attempts; the waits between attempts are 400 ms
        /// times the attempt number, so 400 ms and then 800 ms.
        /// </summary>
        private const int Tentativas = 3;   // por arquivo, com espera crescente
        /// <summary>
        /// Used as MaxDegreeOfParallelism for the download loop; the constructor raises the
        /// process-wide DefaultConnectionLimit to at least 8 so these requests to one host are not
        /// held back by the connection limit.
        /// </summary>
        private const int Paralelo = 4;     // conexões simultâneas no download

        private readonly string _base;           // <UpdateUrl> sem barra no fim
        private readonly string _pasta;          // <ClientDir>
        private readonly string _exe;     // launcher rodando
        private readonly bool   _podeAutoAtualizar; // não dá pra tocar o exe que está em uso
        /// <summary>
        /// Reset at the start of each run; Baixar adds every block written and subtracts an
        /// attempt's bytes when that attempt fails, so the bar does not count discarded data.
        /// </summary>
        private long _bytes;   // Interlocked    progresso em bytes de todas as threads
        private int  _feitos;  // Interlocked    arquivos já concluídos

        /// <summary>
        /// Raised from Parallel worker threads as well as the calling thread, so handlers receive
        /// calls on threads other than the UI thread.
        /// </summary>
        public event Action<Progresso> Progresso;

        public Atualizador(string updateUrl, string pastaCliente, string exeLauncher, bool podeAutoAtualizar)
        {
            // Trimmed so "/manifest.json" and "/files" can be appended without a double slash; an
            // empty value makes Executar return Desligado.
            _base = updateUrl.TrimEnd('/');
            // The trailing separator is removed so Local can test containment with _pasta +
            // separator, e.g. "C:\Jogo\" becomes "C:\Jogo" and every target must start with
            // "C:\Jogo\".
            _pasta = Path.GetFullPath(pastaCliente).TrimEnd(Path.DirectorySeparatorChar);
            // Normalized to a full path so Executar can compare it case-insensitively with the
            // full paths produced by Local.
            _exe = Path.GetFullPath(exeLauncher);
            _podeAutoAtualizar = podeAutoAtualizar;
            // These ServicePointManager settings are process-wide and affect every HTTP request
            // made after construction.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
            ServicePointManager.Expect100Continue = false;
        }

        // ----------------------------------------------------------------
        // SHA-256 do arquivo, lendo em blocos de 64 KB
        // ----------------------------------------------------------------
        public static string Sha256Arquivo(string caminho)
        {
            // The share flags let the hash be computed while another process has the file open for
            // writing or deletion; the result is lowercase hex, matching the lowercased hash from
            // the manifest.
            using (var sha = new SHA256Cng())
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                return Hex(sha.ComputeHash(fs));
        }

        private static string Hex(byte[] b)
        {
            // Two lowercase hex characters per byte, so a 32-byte digest becomes 64 characters
            // that compare by plain string equality with ItemManifesto.Sha256.
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // ----------------------------------------------------------------
        // Texto sem cache (query anti-cache), sem proxy, com gzip/deflate.
        // ----------------------------------------------------------------
        public static string BaixarTexto(string url, int timeoutMs)
        {
            // Appends t=<UTC ticks>, with "&" if the URL already has a query and "?" otherwise, so
            // every call requests a distinct URL and no cache on the way can return an old copy.
            var req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
            // Timeout bounds GetResponse and ReadWriteTimeout bounds reading the body, both with
            // the same value.
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "JallaRio-Launcher/" + Program.Versao;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // A null Proxy sends the request directly, without the system proxy settings.
            req.Proxy = null;
            // With detectEncoding true, a byte-order mark in the response overrides the UTF-8
            // default.
            using (var r = (HttpWebResponse)req.GetResponse())
            using (var s = r.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8, true))
                return sr.ReadToEnd();
        }

        // Arquivos do jogador: nunca são atualizados nem sobrescritos.
        //  - Screenshots/ é do jogador, sempre
        //  - logs (*.log, *.dmp, *.part, *.tmp) e launcher.cache são ignorados
        //  - Config.ini e Data/macro.txt: só entram quando o arquivo não existe
        // ----------------------------------------------------------------
        private static bool DoJogador(string rel, out bool manter)
        {
            // A true return means the file is skipped entirely; a false return with manter=true
            // means it is fetched only when missing, e.g. "Data\macro.txt" normalizes to
            // "data/macro.txt" and gives false with manter=true.
            manter = false;
            // Backslashes are normalized so a manifest path with either separator meets the same
            // rules.
            string n = rel.Replace('\\', '/');
            // Checked before the extension, so anything under Screenshots/ is skipped whatever its
            // type.
            if (n.StartsWith("Screenshots/", StringComparison.OrdinalIgnoreCase)) return true;

            string ext = Path.GetExtension(n).ToLowerInvariant();
            if (ext == ".log" || ext == ".dmp" || ext == ".part" || ext == ".tmp") return true;

            // The comparisons below use the whole lowercased path, so they match only these exact
            // locations at the root or under Data, not files with the same name elsewhere.
            string low = n.ToLowerInvariant();
            if (low == "config.ini" || low == "data/macro.txt") manter = true; // só se faltar
            // Keeps the cache file written by CacheHash.Salvar from being compared with or
            // replaced by a server copy.
            if (low == "launcher.cache") return true;  // gerado na máquina
            return false;
        }

        // caminho do manifest é confiável, mas valida mesmo assim: nada de "..".
        private string Local(string rel)
        {
            // Rejects drive colons, rooted paths and invalid characters; the exception thrown here
            // inside Parallel.For ends the whole verification and reaches Executar wrapped in an
            // AggregateException.
            if (rel.IndexOf(':') >= 0 || rel.StartsWith("/") || rel.StartsWith("\\")
                || rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new InvalidDataException("caminho inválido no manifest: " + rel);
            // Empty segments are rejected as well, so "a//b" or a trailing slash fail just like
            // "..".
            foreach (string seg in rel.Split('/', '\\'))
                if (seg == ".." || seg == "." || seg.Length == 0)
                    throw new InvalidDataException("caminho inválido no manifest: " + rel);

            // Checked again after normalization: the full path must lie strictly under the client
            // folder, and the folder itself fails because the separator is part of the prefix.
            string full = Path.GetFullPath(Path.Combine(_pasta, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(_pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("caminho fora da pasta do jogo: " + rel);
            return full;
        }

        private string Url(string rel)
        {
            // Each segment is escaped on its own so slashes stay separators while other characters
            // are percent-encoded, e.g. "Data/my file.txt" becomes
            // <base>/files/Data/my%20file.txt.
            var sb = new StringBuilder(_base).Append("/files");
            foreach (string seg in rel.Split('/'))
                sb.Append('/').Append(Uri.EscapeDataString(seg));
            return sb.ToString();
        }

        private void Avisar(Fase f, int atual, int total, long bytes, long bytesTotal, string arquivo)
        {
            // Copied to a local first so a handler removed on another thread between the check and
            // the call does not leave a null delegate to invoke.
            var h = Progresso;
            if (h != null) h(new Progresso { Fase = f, Atual = atual, Total = total, Bytes = bytes, BytesTotal = bytesTotal, Arquivo = arquivo });
        }

        // ----------------------------------------------------------------
        public ResultadoUpdate Executar(bool verificarTudo, CancellationToken cancelar)
            {
            // Failures are reported through the returned status rather than thrown: Desligado with
            // no URL, Offline when the manifest cannot be fetched, Erro for cancellation or any
            // later failure, and otherwise EmDia or Atualizou.
            var res = new ResultadoUpdate();
            if (string.IsNullOrEmpty(_base)) { res.Status = StatusUpdate.Desligado; return res; }
            Directory.CreateDirectory(_pasta);

            var sw = Stopwatch.StartNew();
            Avisar(Fase.Conectando, 0, 0, 0, 0, null);

            Manifesto man;
            try
            {
                // The 6-second value is used for both connecting and reading the manifest.
                man = Manifesto.Ler(BaixarTexto(_base + "/manifest.json", 6000));
            }
            catch (Exception e)
            {
                // servidor fora do ar: não é erro para o jogador
                Log.Info("Servidor de atualização fora do ar (" + _base + "): " + e.Message);
                // This early return happens before CacheHash is created, so launcher.cache is
                // neither read nor rewritten.
                res.Status = StatusUpdate.Offline; res.Mensagem = e.Message; return res;
            }
            res.Versao = man.Versao;
            Log.Info("manifest.json: versão " + man.Versao + ", " + man.Arquivos.Count + " arquivos (" + sw.ElapsedMilliseconds + " ms)");

            // verificarTudo makes every file be rehashed; the fresh hashes are still stored and
            // saved.
            var cache = new CacheHash(Path.Combine(_pasta, "launcher.cache")) { Ignorar = verificarTudo };
            var baixar = new List<KeyValuePair<ItemManifesto, string>>();
            string launcherNovo = null;   // caminho local
            ItemManifesto itemLauncher = null;

            try
            {
                // ---- verificação: em paralelo, sem tráfego, com progresso
                int n = man.Arquivos.Count, verificados = 0;
                // Each worker writes only its own index, so these arrays need no lock, and merging
                // them afterwards in a loop keeps the manifest's order.
                var acao = new byte[n];            // 0 ok | 1 baixar | 2 launcher novo
                var locais = new string[n];
                // Verification uses between 2 and 8 threads, e.g. 2 on a single-core machine and 8
                // on a 16-core one.
                var opcoesVerificacao = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(2, Math.Min(8, Environment.ProcessorCount)),
                    CancellationToken = cancelar
                };
                Parallel.For(0, n, opcoesVerificacao, delegate (int i)
                {
                    ItemManifesto it = man.Arquivos[i];
                    // Interlocked.Increment gives every call a distinct count, so exactly one
                    // thread reports each multiple of 50.
                    int v = Interlocked.Increment(ref verificados);
                    if (v % 50 == 0) Avisar(Fase.Verificando, v, n, 0, 0, it.Caminho);

                    // Skipped files keep acao 0 and a null entry in locais, so they never reach
                    // the download list.
                    bool jog; if (DoJogador(it.Caminho, out jog)) return;

                    string destino = Local(it.Caminho);
                    locais[i] = destino;
                    bool existe = File.Exists(destino);

                    // jog holds the manter flag from DoJogador; an existing kept file is left
                    // alone, while a missing one falls through and is downloaded because existe is
                    // false.
                    if (existe && (jog || it.Manter)) return;  // ausente dispara o download

                    // o executável em uso não é sobrescrito: o novo vai para .new
                    if (string.Equals(destino, _exe, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the hash is compared for the running launcher; when self-update is
                        // not allowed it is left as is even if it differs.
                        if (_podeAutoAtualizar && cache.Hash(it.Caminho, destino) != it.Sha256) acao[i] = 2;
                        return;
                    }

                    // tamanho primeiro; o hash vem do cache quando tamanho e data não mudaram
                    bool ok = existe
                      && new FileInfo(destino).Length == it.Tamanho
                      && cache.Hash(it.Caminho, destino) == it.Sha256;
                    if (!ok) acao[i] = 1;
                });

                for (int i = 0; i < n; i++)
                {
                    if (acao[i] == 1) baixar.Add(new KeyValuePair<ItemManifesto, string>(man.Arquivos[i], locais[i]));
                    // The launcher's download target becomes exe + ".new" rather than the running
                    // file.
                    if (acao[i] == 2) { itemLauncher = man.Arquivos[i]; launcherNovo = _exe + ".new"; }
                }
                Avisar(Fase.Verificando, n, n, 0, 0, null);
                Log.Info("Verificação: " + baixar.Count + " para baixar" + (itemLauncher != null ? " + launcher novo" : "") + " (" + sw.ElapsedMilliseconds + " ms)");
                // File names are only listed in the log when there are 30 or fewer.
                if (baixar.Count <= 30) foreach (var kv in baixar) Log.Info("  " + kv.Key.Caminho);

                // jogo aberto trava os exe/dll    confere antes de baixar
                foreach (var kv in baixar)
                    if (EmUso(kv.Value))
                        throw new IOException("O arquivo " + kv.Key.Caminho + " est\u00e1 em uso. Feche o jogo e clique em Verificar.");

                // Added only after the in-use check, because the running launcher would always
                // look locked while its .new target is a separate file.
                if (itemLauncher != null) baixar.Add(new KeyValuePair<ItemManifesto, string>(itemLauncher, launcherNovo));

                // The total comes from manifest sizes and is sent as BytesTotal; it counts only
                // this run's files.
                long total = 0; foreach (var kv in baixar) total += kv.Key.Tamanho;
                // Reset so a second Executar on the same instance starts its counters from zero.
                _bytes = 0; _feitos = 0;

                // ---- download: 4 conexões, um .part por arquivo, SHA confere antes do rename
                if (baixar.Count > 0)
                {
                    Avisar(Fase.Baixando, 0, baixar.Count, 0, total, null);
                    var erros = new List<string>();
                    // progresso limitado a no máximo 1 aviso a cada 60 ms no total
                    var relogio = Stopwatch.StartNew();
                    long ultimo = 0;
                    Action<string> avisar = delegate (string arq)
                    {
                        long e = relogio.ElapsedMilliseconds;
                        // Calls with a null file name always report; other calls return when less
                        // than 60 ms have passed since the last report, e.g. a call at 100 ms
                        // after one at 70 ms is dropped.
                        if (e - Interlocked.Read(ref ultimo) < 60 && arq != null) return;
                        Interlocked.Exchange(ref ultimo, e);
                        Avisar(Fase.Baixando, Volatile.Read(ref _feitos), baixar.Count, Interlocked.Read(ref _bytes), total, arq);
                    };
                    var opcoesDownload = new ParallelOptions { MaxDegreeOfParallelism = Paralelo, CancellationToken = cancelar };
                    // Per-file errors are collected under a lock so the other files keep
                    // downloading; cancellation is rethrown so the loop stops.
                    Parallel.ForEach(baixar, opcoesDownload, delegate (KeyValuePair<ItemManifesto, string> kv)
                    {
                        try { Baixar(kv.Key, kv.Value, cache, avisar, cancelar); Interlocked.Increment(ref _feitos); avisar(kv.Key.Caminho); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { lock (erros) erros.Add(kv.Key.Caminho + ": " + e.Message); }
                    });
                    // Sent after every worker has finished, so it carries the final counts.
                    Avisar(Fase.Baixando, _feitos, baixar.Count, Interlocked.Read(ref _bytes), total, null);
                    if (erros.Count > 0)
                    {
                        foreach (string er in erros) Log.Info("ERRO " + er);
                        // Every error is logged, but only the count and the first error go into
                        // the message shown.
                        throw new IOException(erros.Count + " arquivo(s) não baixaram (" + erros[0] + ")");
                    }
                }

                // The launcher's .new file is left out of Baixados and reported through
                // LauncherNovo instead.
                res.Baixados = baixar.Count - (itemLauncher == null ? 0 : 1);
                res.LauncherNovo = itemLauncher != null;
                // Atualizou is returned even when the only download was the new launcher.
                res.Status = baixar.Count > 0 ? StatusUpdate.Atualizou : StatusUpdate.EmDia;
                Log.Info("Atualização: " + res.Baixados + " arquivo(s), " + (_bytes / 1024) + " KB em " + sw.ElapsedMilliseconds + " ms");
            }
            catch (OperationCanceledException)
            {
                res.Status = StatusUpdate.Erro;
                res.Mensagem = "Cancelado.";
            }
            catch (Exception e)
            {
                AggregateException ag = e as AggregateException;
                // Parallel loops wrap worker exceptions in AggregateException; the first inner
                // exception after flattening supplies the message.
                var fim = ag != null ? ag.Flatten().InnerExceptions[0] : e;
                Log.Info("Atualização falhou: " + fim.Message);
                res.Status = StatusUpdate.Erro; res.Mensagem = fim.Message;
            }
            finally { cache.Salvar(); }

            // Sent on every path that reaches here; the Desligado and Offline returns exit before
            // it.
            Avisar(Fase.Concluido, 0, 0, 0, 0, null);
            return res;
        }

        // ----------------------------------------------------------------
        private static bool EmUso(string caminho)
        {
            // A missing file cannot be in use.
            if (!File.Exists(caminho)) return false;
            try
            {
                // Opening with FileShare.None fails with IOException while any other process holds
                // a handle, and that is taken as in use; a lack of permission is not.
                using (var f = new FileStream(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false; // abriu exclusivo: ninguém mais segura
            }
            catch (UnauthorizedAccessException) { return false; }   // sem permissão não conta como em uso
            catch (IOException) { return true; }
        }

        // ----------------------------------------------------------------
        // UM arquivo: GET /files/<path>, grava em <destino>.part em blocos de 64 KB,
        // calculando o SHA-256 junto. O destino só é tocado depois de conferir
        // tamanho + SHA-256. Até 3 tentativas por arquivo, com espera crescente.
        // ----------------------------------------------------------------
        private void Baixar(ItemManifesto it, string destino, CacheHash cache, Action<string> avisar, CancellationToken cancelar)
        {
            // Leftover .part files are not compared against the manifest, because DoJogador skips
            // that extension.
            string temp = destino + ".part";
            int tentativa = 1;
            while (true)
            {
                // Reset for each attempt so a failure subtracts only that attempt's bytes from
                // _bytes.
                long gravados = 0;
                try
                {
                    // Creates the parent folders of nested paths before the .part file is opened.
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    var req = (HttpWebRequest)WebRequest.Create(Url(it.Caminho));
                    // Up to 15 s to get a response and 30 s for each read of the body.
                    req.Timeout = 15000;
                    req.ReadWriteTimeout = 30000;
                    req.KeepAlive = true;
                    req.Proxy = null;
                    req.UserAgent = "JallaRio-Launcher/" + Program.Versao;

                    string sha256;
                    using (var r = (HttpWebResponse)req.GetResponse())
                    using (var entrada = r.GetResponseStream())
                    using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    using (var hash = new SHA256Cng())
                    {
                        var buf = new byte[65536];
                        int l;
                        while ((l = entrada.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked once per 64 KB block, right after each read.
                            cancelar.ThrowIfCancellationRequested();
                            hash.TransformBlock(buf, 0, l, null, 0);  // hash sobre o mesmo bloco que vai pro disco
                            fs.Write(buf, 0, l);
                            gravados += l;
                            Interlocked.Add(ref _bytes, l);
                            avisar(it.Caminho);                       // throttle fica no avisar
                        }
                        // An empty final block completes the digest of everything passed to
                        // TransformBlock.
                        hash.TransformFinalBlock(buf, 0, 0);
                        sha256 = Hex(hash.Hash);
                    }

                    // A size or hash mismatch throws into the retry path just like a network
                    // error.
                    if (gravados != it.Tamanho || sha256 != it.Sha256)
                        throw new InvalidDataException("conteúdo diferente do manifest (" + gravados + " bytes)");

                    // só agora o arquivo toca o destino
                    if (File.Exists(destino))
                    {
                        // File.Replace is called with no backup file and with ignoreMetadataErrors
                        // set to true.
                        File.SetAttributes(destino, FileAttributes.Normal); // somente leitura não bloqueia a troca
                        File.Replace(temp, destino, null, true);
                    }
                    else File.Move(temp, destino);

                    // A .new download is not recorded, because its relative path belongs to the
                    // running launcher, whose cache entry would then describe a different file.
                    if (!destino.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
                        cache.Guardar(it.Caminho, new FileInfo(destino), sha256);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the partial file is deleted and no retry is made; _bytes
                    // keeps the bytes already counted.
                    TentarApagar(temp);
                    throw;
                }
                catch (Exception e)
                {
                    Interlocked.Add(ref _bytes, -gravados);    // não conta parcial na barra
                    TentarApagar(temp);
                    // After the third failure the original exception goes up to the download loop,
                    // which records it in erros.
                    if (tentativa >= Tentativas) throw;
                    Log.Info("Tentando de novo " + it.Caminho + ": " + e.Message);
                    Thread.Sleep(400 * tentativa);
                    tentativa++;
                }
            }
        }

        private static void TentarApagar(string f)
        {
            // Errors are ignored, so a .part file that is still locked stays on disk.
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }
}
