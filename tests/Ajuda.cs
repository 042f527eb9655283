using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// As janelas e o Log são únicos no processo: os testes rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeZa.Testes
{
    // Servidor de atualização dos testes: HttpListener em 127.0.0.1 com manifest.json, news.json e files/.
    sealed class ServidorTeste : IDisposable
    {
        readonly HttpListener _http = new HttpListener();
        readonly List<string> _itens = new List<string>();
        public readonly Dictionary<string, byte[]> Rotas = new Dictionary<string, byte[]>();
        public readonly string Url;

        public ServidorTeste()
        {
            Url = "http://127.0.0.1:" + Ajuda.PortaLivre();
            _http.Prefixes.Add(Url + "/");
            _http.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        // Publica um arquivo em files/ e o descreve no manifest.json.
        public ServidorTeste Arquivo(string caminho, string conteudo, bool manter = false)
        {
            byte[] b = Encoding.UTF8.GetBytes(conteudo);
            Rotas["/files/" + caminho] = b;
            _itens.Add("{\"path\":\"" + caminho + "\",\"size\":" + b.Length + ",\"sha256\":\"" + Ajuda.Sha(b) + "\""
                + (manter ? ",\"keep\":true" : "") + "}");
            Rotas["/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"7\",\"files\":[" + string.Join(",", _itens) + "]}");
            return this;
        }

        void Atender()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = _http.GetContext();
                    byte[] b;
                    if (Rotas.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath), out b))
                        c.Response.OutputStream.Write(b, 0, b.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }
            catch { }   // Dispose fecha o listener
        }

        public void Dispose() { _http.Close(); }
    }

    static class Ajuda
    {
        public static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Sha(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        public static string Pasta()
        {
            string p = Path.Combine(Path.GetTempPath(), "launcher-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        // launcher.ini de teste: a pasta do cliente é a própria pasta dada.
        public static string Ini(string pasta, string updateUrl, int portaJogo = 44405)
        {
            string ini = Path.Combine(pasta, "launcher.ini");
            File.WriteAllText(ini, "[Launcher]\r\nUpdateUrl=" + updateUrl + "\r\nServerIP=127.0.0.1\r\nServerPort=" + portaJogo
                + "\r\nClientDir=" + pasta + "\r\n");
            return ini;
        }

        public static LauncherConfig Config(string pasta, string updateUrl, int portaJogo = 44405)
        {
            return LauncherConfig.Carregar(pasta, Ini(pasta, updateUrl, portaJogo));
        }

        const BindingFlags Tudo = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Chama um método privado do launcher (alvo é o objeto, ou o Type para os estáticos).
        public static object Chamar(object alvo, string metodo, params object[] args)
        {
            Type t = alvo as Type ?? alvo.GetType();
            try { return t.GetMethod(metodo, Tudo).Invoke(alvo is Type ? null : alvo, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Campo<T>(object o, string nome)
        {
            return (T)o.GetType().GetField(nome, Tudo).GetValue(o);
        }

        public static int Main(params string[] args) { return (int)Chamar(typeof(Program), "Main", new object[] { args }); }

        public static int Headless(LauncherConfig cfg, string exe, bool verificarTudo = false)
        {
            return (int)Chamar(typeof(Program), "Headless", cfg, exe, verificarTudo);
        }

        // Processa a fila de mensagens da tela até a condição valer (ou 20 s).
        public static void Esperar(Func<bool> condicao)
        {
            var fim = DateTime.Now.AddSeconds(20);
            while (!condicao() && DateTime.Now < fim) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(condicao());
        }
    }
}
