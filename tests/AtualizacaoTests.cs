using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace JaldeZa.Testes
{
    public class AtualizacaoTests
    {
        static ResultadoUpdate Atualizar(ServidorTeste srv, string pasta)
        {
            return new Atualizador(srv.Url, pasta, Path.Combine(pasta, "launcher.exe"), false).Executar(false, CancellationToken.None);
        }

        [Fact]
        public void HeadlessBaixaEDepoisUsaOCacheAteVerificarTudo()
        {
            using (var srv = new ServidorTeste().Arquivo("main.exe", "jogo").Arquivo("Data/mapa.dat", "mapa"))
            {
                string pasta = Ajuda.Pasta(), ini = Ajuda.Ini(pasta, srv.Url);
                string mapa = Path.Combine(pasta, "Data", "mapa.dat"), log = Path.Combine(pasta, "launcher.log");
                Assert.Equal(0, Ajuda.Main("--update-headless", "--ini", ini));
                Assert.Equal("mapa", File.ReadAllText(mapa));
                Assert.Contains("ServerIP=127.0.0.1", File.ReadAllText(Path.Combine(pasta, "Config.ini")));
                Assert.Contains("Resultado: Atualizou, 2 arquivo(s), versão 7", File.ReadAllText(log));

                // data redonda (o Mono grava só microssegundos); o cache passa a guardá-la
                var data = new System.DateTime(2020, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(mapa, data);
                Assert.Equal(0, Ajuda.Main("--update-headless", "--ini", ini));
                Assert.Contains("Resultado: EmDia", File.ReadAllText(log));

                // mudou no lugar, com o mesmo tamanho e a mesma data: o cache ainda vale
                File.WriteAllText(mapa, "MAPA");
                File.SetLastWriteTimeUtc(mapa, data);
                Assert.Equal(0, Ajuda.Main("--update-headless", "--ini", ini));
                Assert.Contains("Resultado: EmDia", File.ReadAllText(log));
                Assert.Equal(0, Ajuda.Main("--update-headless", "--ini", ini, "--verificar-tudo"));
                Assert.Contains("Resultado: Atualizou, 1 arquivo(s)", File.ReadAllText(log));
                Assert.Equal("mapa", File.ReadAllText(mapa));
            }
        }

        [Fact]
        public void HeadlessSaiComOCodigoDoResultadoETrocaOLauncher()
        {
            string pasta = Ajuda.Pasta(), exe = Path.Combine(pasta, "launcher.exe");
            Assert.Equal(4, Ajuda.Headless(Ajuda.Config(pasta, ""), exe));
            Assert.Equal(2, Ajuda.Headless(Ajuda.Config(pasta, "http://127.0.0.1:" + Ajuda.PortaLivre()), exe));
            using (var srv = new ServidorTeste().Arquivo("Data/../../fora.txt", "x"))
                Assert.Equal(1, Ajuda.Headless(Ajuda.Config(pasta, srv.Url), exe));
            Assert.False(File.Exists(Path.Combine(pasta, "..", "fora.txt")));

            File.WriteAllText(exe, "launcher velho");
            using (var srv = new ServidorTeste().Arquivo("launcher.exe", "launcher novo"))
                Assert.Equal(3, Ajuda.Headless(Ajuda.Config(pasta, srv.Url), exe));
            Assert.Equal("launcher novo", File.ReadAllText(exe));
            Assert.Equal("launcher velho", File.ReadAllText(exe + ".old"));
            AutoAtualizacao.LimparAntigo(exe);   // a abertura seguinte
            Assert.False(File.Exists(exe + ".old"));

            // reaberto com o mesmo launcher.ini, pelo caminho completo
            string args = Path.Combine(pasta, "args.txt"), antes = System.Environment.CurrentDirectory;
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > args.txt\n");
            System.Diagnostics.Process.Start("chmod", "+x " + exe).WaitForExit();
            System.Environment.CurrentDirectory = pasta;
            try { AutoAtualizacao.Reabrir(exe, "launcher.ini"); } finally { System.Environment.CurrentDirectory = antes; }
            Ajuda.Esperar(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
            Assert.Equal("--updated --ini " + Path.Combine(pasta, "launcher.ini"), File.ReadAllText(args).Trim());
        }

        [Fact]
        public void ArquivosDoJogadorNaoSaoTocadosEOsDeManterSoEntramSeFaltam()
        {
            string pasta = Ajuda.Pasta();
            Directory.CreateDirectory(Path.Combine(pasta, "Data"));
            File.WriteAllText(Path.Combine(pasta, "Config.ini"), "meu");
            File.WriteAllText(Path.Combine(pasta, "Data", "opcao.cfg"), "minha");
            using (var srv = new ServidorTeste().Arquivo("Screenshots/a.png", "s").Arquivo("erro.log", "l").Arquivo("x.dmp", "d")
                .Arquivo("launcher.cache", "c").Arquivo("Config.ini", "do servidor").Arquivo("Data/macro.txt", "m")
                .Arquivo("Data/opcao.cfg", "k", true))
            {
                var r = Atualizar(srv, pasta);
                Assert.Equal(StatusUpdate.Atualizou, r.Status);
                Assert.Equal(1, r.Baixados);   // só o macro.txt, que faltava
            }
            Assert.Equal("m", File.ReadAllText(Path.Combine(pasta, "Data", "macro.txt")));
            Assert.Equal("meu", File.ReadAllText(Path.Combine(pasta, "Config.ini")));
            Assert.Equal("minha", File.ReadAllText(Path.Combine(pasta, "Data", "opcao.cfg")));
            Assert.False(Directory.Exists(Path.Combine(pasta, "Screenshots")));
            Assert.False(File.Exists(Path.Combine(pasta, "erro.log")) || File.Exists(Path.Combine(pasta, "x.dmp")));
            Assert.NotEqual("c", File.ReadAllText(Path.Combine(pasta, "launcher.cache")));
        }

        [Fact]
        public void DownloadDiferenteDoManifestNaoSubstituiOArquivo()
        {
            string pasta = Ajuda.Pasta();
            File.WriteAllText(Path.Combine(pasta, "a.dat"), "velho");
            using (var srv = new ServidorTeste().Arquivo("a.dat", "novo!").Arquivo("b.dat", "novo"))
            {
                srv.Rotas["/files/a.dat"] = Encoding.UTF8.GetBytes("NOVO!");          // outro hash
                srv.Rotas["/files/b.dat"] = Encoding.UTF8.GetBytes("novo e maior");   // outro tamanho
                var r = Atualizar(srv, pasta);
                Assert.Equal(StatusUpdate.Erro, r.Status);
                Assert.Contains("2 arquivo(s) não baixaram", r.Mensagem);
            }
            Assert.Equal("velho", File.ReadAllText(Path.Combine(pasta, "a.dat")));
            var sobrou = System.Array.ConvertAll(Directory.GetFiles(pasta), Path.GetFileName);
            System.Array.Sort(sobrou);
            Assert.Equal(new[] { "a.dat", "launcher.cache" }, sobrou);   // nem b.dat nem .part
        }

        [Fact]
        public void ManifestoIgnoraItensSemCaminhoOuHashEExigeFiles()
        {
            var m = Manifesto.Ler("{\"version\":3,\"files\":[{\"path\":\"a\",\"size\":1,\"sha256\":\"AB\",\"keep\":true},"
                + "{\"path\":\"b\"},{\"sha256\":\"cd\"}]}");
            Assert.Equal("3", m.Versao);
            Assert.Single(m.Arquivos);
            Assert.Equal("ab", m.Arquivos[0].Sha256);
            Assert.True(m.Arquivos[0].Manter);
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler("{\"version\":\"1\"}"));
        }

        [Fact]
        public void NovidadesPulaItensSemTituloNemTextoEAceitaListaAusente()
        {
            using (var srv = new ServidorTeste())
            {
                srv.Rotas["/news.json"] = Encoding.UTF8.GetBytes(
                    "{\"noticias\":[{\"data\":\"1/1\"},{\"titulo\":\"T\"},{\"data\":\"2/2\",\"texto\":\"X\"}]}");
                var n = Novidades.Baixar(srv.Url + "/");
                Assert.Equal(new[] { "T", "" }, n.ConvertAll(x => x.Titulo));
                Assert.Equal("2/2", n[1].Data);
                srv.Rotas["/news.json"] = Encoding.UTF8.GetBytes("{}");
                Assert.Empty(Novidades.Baixar(srv.Url));
            }
        }

        [Fact]
        public void PingMedeAPortaAbertaEFalhaNaFechada()
        {
            var jogo = new TcpListener(IPAddress.Loopback, 0);
            jogo.Start();
            try { Assert.True(StatusServidor.Ping("127.0.0.1", ((IPEndPoint)jogo.LocalEndpoint).Port, 2000) >= 1); }
            finally { jogo.Stop(); }
            Assert.Equal(-1, StatusServidor.Ping("127.0.0.1", Ajuda.PortaLivre(), 2000));
        }
    }
}
