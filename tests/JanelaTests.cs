/*
 * Drives the launcher's main window headlessly with xUnit, reading and invoking its private
 * members through the Ajuda helpers instead of real input. Each test builds a temporary folder and
 * config, sometimes backed by a local ServidorTeste serving files and a TcpListener to ping, then
 * shows the window and polls until background work settles. The tests cover updating on open and
 * re-verifying, playing with both after-play settings, and screenshot mode with a simulated
 * download.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace JaldeZa.Testes
{
    public class JanelaTests
    {
        // Clique do jogador num ponto lógico (960x560) da janela.
        static void Clicar(JanelaPrincipal j, float x, float y)
        {
            // Logical coordinates are scaled by the window's private S factor so the click hits
            // the same control at any size; with S of 1.5, (300, 524) becomes pixel (450, 786).
            float s = Ajuda.Campo<float>(j, "S");
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * s), (int)(y * s), 0);
            Ajuda.Chamar(j, "OnMouseDown", e);
            Ajuda.Chamar(j, "OnMouseUp", e);
        }

        [Fact]
        public void JanelaAtualizaAoAbrirEVerificarConfereDeNovo()
        {
            // Port 0 lets the system pick a free port; the listener is only started, never
            // accepted from, which is enough for the window's connection attempt to succeed and
            // yield a ping.
            var jogo = new TcpListener(IPAddress.Loopback, 0);
            jogo.Start();
            using (var srv = new ServidorTeste().Arquivo("main.exe", "jogo"))
            {
                // One entry has only a title and the other only text, so the later count of two
                // shows entries missing either field are still kept.
                srv.Rotas["/news.json"] = Encoding.UTF8.GetBytes("{\"noticias\":[{\"titulo\":\"A\"},{\"texto\":\"B\"}]}");
                string pasta = Ajuda.Pasta(), main = Path.Combine(pasta, "main.exe");
                var cfg = Ajuda.Config(pasta, srv.Url, ((IPEndPoint)jogo.LocalEndpoint).Port);
                using (var j = new JanelaPrincipal(cfg, Path.Combine(pasta, "launcher.exe"), cfg.IniPath, false, false))
                {
                    j.Show();
                    Ajuda.Esperar(() => Ajuda.Campo<string>(j, "_status") == "Atualização concluída");
                    Ajuda.Esperar(() => Ajuda.Campo<int>(j, "_ping") >= 1 && Ajuda.Campo<List<Noticia>>(j, "_noticias") != null);
                    Assert.Equal(2, Ajuda.Campo<List<Noticia>>(j, "_noticias").Count);
                    Assert.Equal("jogo", File.ReadAllText(main));

                    // Changing the local content makes verification find a mismatch and download
                    // exactly one file again, matching the detail text checked below.
                    File.WriteAllText(main, "JOGO");
                    Clicar(j, 300, 524);   // Verificar
                    // Checked straight after the click, before any waiting, so verification must
                    // start synchronously in the click handler.
                    Assert.True(Ajuda.Campo<bool>(j, "_atualizando"));
                    Ajuda.Esperar(() => !Ajuda.Campo<bool>(j, "_atualizando"));
                    Assert.Equal("jogo", File.ReadAllText(main));
                    Assert.Equal("1 arquivo atualizado  ·  versão 7", Ajuda.Campo<string>(j, "_detalhe"));
                }
            }
            jogo.Stop();
        }

        [Fact]
        public void JogarAbreOJogoNaPastaDeleEMinimizaOuFecha()
        {
            string pasta = Ajuda.Pasta(), jogou = Path.Combine(pasta, "jogou.txt");
            var cfg = Ajuda.Config(pasta, "");
            // The script appends its working directory, proving the game starts in its own folder;
            // chmod makes it executable, which ties this test to a Unix host.
            File.WriteAllText(cfg.MainExe, "#!/bin/sh\npwd >> jogou.txt\n");
            Process.Start("chmod", "+x " + cfg.MainExe).WaitForExit();
            File.WriteAllText(cfg.ConfigIni, "[Launcher]\r\nAfterPlay=1\r\n");
            // Na foto a janela não faz rede: só o JOGAR age.
            using (var j = new JanelaPrincipal(cfg, Path.Combine(pasta, "launcher.exe"), cfg.IniPath, false, true))
            {
                j.Show();
                // Enter triggers the same play action as the JOGAR button.
                Ajuda.Chamar(j, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Ajuda.Esperar(() => File.Exists(jogou));
                Assert.Equal(pasta, File.ReadAllText(jogou).Trim());
                Assert.Contains("[Connect]\r\nServerIP=127.0.0.1\r\nServerPort=44405", File.ReadAllText(cfg.ConfigIni));
                // sem gerenciador de janelas (Xvfb) minimizar não muda o estado: a janela só fica aberta
                Assert.False(j.IsDisposed);

                File.WriteAllText(cfg.ConfigIni, "[Launcher]\r\nAfterPlay=0\r\n");
                Clicar(j, 812, 475);   // JOGAR
                // Asserted with no wait: with AfterPlay=0 the window closes inside the click
                // itself.
                Assert.True(j.IsDisposed);
            }
        }

        [Fact]
        public void FotoMostraAAtualizacaoRealOuODownloadSimulado()
        {
            using (var srv = new ServidorTeste().Arquivo("main.exe", "jogo"))
            {
                string pasta = Ajuda.Pasta(), a = Path.Combine(pasta, "f", "a.png"), b = Path.Combine(pasta, "b.png");
                string ini = Ajuda.Ini(pasta, srv.Url, Ajuda.PortaLivre());
                // Screenshot mode still runs the real update, as the downloaded main.exe content
                // shows, and returns 0 after writing both images.
                Assert.Equal(0, Ajuda.Main("--screenshot", a, "--opcoes", b, "--ini", ini));
                Assert.True(File.Exists(a) && File.Exists(b));
                Assert.Equal("jogo", File.ReadAllText(Path.Combine(pasta, "main.exe")));

                var cfg = LauncherConfig.Carregar(pasta, ini);
                using (var j = new JanelaPrincipal(cfg, Path.Combine(pasta, "launcher.exe"), ini, true, true))
                {
                    // Fakes a half-finished download: 50% with 18 of 37 files and 24 of 48 MB.
                    j.PrepararFoto(50);
                    Assert.Equal("Baixando atualização...", Ajuda.Campo<string>(j, "_status"));
                    Assert.Equal("50%", Ajuda.Campo<string>(j, "_porcento"));
                    Assert.Equal("18 de 37 arquivos  ·  24 MB de 48 MB", Ajuda.Campo<string>(j, "_detalhe"));
                }
            }
        }
    }
}
