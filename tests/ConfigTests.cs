/*
 * Tests the launcher's INI handling through exact file text. LauncherConfig reads launcher.ini or
 * keeps its defaults, GarantirConnect writes Config.ini's [Connect] section, IniDocument reads and
 * appends keys, and JanelaOpcoes loads Config.ini into its controls and saves the edits back. Each
 * test works in the folder given by Ajuda.Pasta.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JaldeZa.Testes
{
    public class ConfigTests
    {
        [Fact]
        public void LauncherConfigLeOIniOuFicaNoPadrao()
        {
            string pasta = Ajuda.Pasta();
            var c = LauncherConfig.Carregar(pasta, null);   // sem launcher.ini
            Assert.Equal(Path.Combine(pasta, "launcher.ini"), c.IniPath);
            Assert.Equal(pasta, c.ClientDir);
            Assert.Equal(44405, c.ServerPort);
            Assert.True(c.ForcarConnect);

            // Section and key names match without regard to case and values are trimmed, dropping
            // the URL's trailing space and slash. The non-numeric port keeps 44405, and the
            // relative ClientDir is resolved against the folder.
            File.WriteAllText(c.IniPath, "; comentário\n[launcher]\nupdateurl = http://127.0.0.1:1/ \nServerPort=abc\n"
                + "ForceConnect=0\nClientDir=cliente\n");
            c = LauncherConfig.Carregar(pasta, null);
            Assert.Equal("http://127.0.0.1:1", c.UpdateUrl);
            Assert.Equal(44405, c.ServerPort);
            Assert.False(c.ForcarConnect);
            Assert.Equal(Path.Combine(pasta, "cliente"), c.ClientDir);
            Assert.False(c.GarantirConnect());
        }

        [Fact]
        public void GarantirConnectGravaSoQuandoMudaEMantemOResto()
        {
            string pasta = Ajuda.Pasta();
            var cfg = Ajuda.Config(pasta, "");
            Assert.True(cfg.GarantirConnect());   // sem Config.ini: cria
            Assert.Equal("[Connect]\r\nServerIP=127.0.0.1\r\nServerPort=44405\r\n", File.ReadAllText(cfg.ConfigIni));

            // The existing section keeps its lowercase name, comment and LF endings. ServerIP is
            // replaced with its spacing kept, and ServerPort is inserted at the end of that
            // section, before the blank line.
            File.WriteAllText(cfg.ConfigIni, "; do jogo\n[connect]\nServerIP = 127.0.0.9\n\n[Window]\nResolution=2");
            Assert.True(cfg.GarantirConnect());
            Assert.Equal("; do jogo\n[connect]\nServerIP = 127.0.0.1\nServerPort=44405\n\n[Window]\nResolution=2",
                File.ReadAllText(cfg.ConfigIni));

            // Backdating the file shows that a call with nothing to change returns false and
            // leaves the file unwritten.
            var antes = new System.DateTime(2020, 1, 1);
            File.SetLastWriteTimeUtc(cfg.ConfigIni, antes);
            Assert.False(cfg.GarantirConnect());
            Assert.Equal(antes, File.GetLastWriteTimeUtc(cfg.ConfigIni));
        }

        [Fact]
        public void IniDocumentAcrescentaSecaoNoFimEIgnoraComentarios()
        {
            string arq = Path.Combine(Ajuda.Pasta(), "a.ini");
            File.WriteAllText(arq, "[Sound]\n;MusicLevel=3\nMusicLevel=x");
            var ini = IniDocument.Carregar(arq);
            // The commented line is skipped, and the non-numeric x falls back to the default 7,
            // while Ler returns it as text.
            Assert.Equal(7, ini.LerInt("sound", "musiclevel", 7));
            Assert.Equal("x", ini.Ler("Sound", "MusicLevel", "padrão"));
            // A missing section is appended after the last line, with a trailing newline.
            ini.Gravar("Video", "VSync", "1");
            ini.Salvar(arq);
            Assert.Equal("[Sound]\n;MusicLevel=3\nMusicLevel=x\n[Video]\nVSync=1\n", File.ReadAllText(arq));
        }

        [Fact]
        public void OpcoesLeEGravaOConfigIni()
        {
            string ini = Path.Combine(Ajuda.Pasta(), "Config.ini");
            File.WriteAllText(ini, "[Window]\r\nResolution=3\r\nWindowMode=0\r\n[Video]\r\nMaxFPS=75\r\n[Sound]\r\nEnableMusic=0\r\n"
                + "[Language]\r\nLangSelection= eng\r\n[Outro]\r\nX=1\r\n");
            using (var op = new JanelaOpcoes(ini, 1f, false))
            {
                var sel = op.Controls.OfType<SeletorOuro>().ToArray();   // resolução, modo, FPS, idioma, ao jogar
                var marcar = op.Controls.OfType<MarcarOuro>().ToArray(); // vsync, som, música
                var nivel = op.Controls.OfType<DeslizanteOuro>().ToArray();
                // WindowMode=0 becomes index 2 and " eng" becomes index 1, so stored values are
                // mapped to items rather than used as indexes.
                Assert.Equal(new[] { 3, 2, 1 }, new[] { sel[0].Indice, sel[1].Indice, sel[3].Indice });
                Assert.Equal("75 FPS", sel[2].Itens[sel[2].Indice]);
                Assert.False(nivel[1].Enabled);

                // The selector stops at its last item, which is saved as AfterPlay=1 in a new
                // [Launcher] section.
                Ajuda.Chamar(sel[4], "OnKeyDown", new KeyEventArgs(Keys.Right));
                Ajuda.Chamar(sel[4], "OnKeyDown", new KeyEventArgs(Keys.Right));   // já no último
                // Turning music on enables its slider and later saves EnableMusic=1.
                Ajuda.Chamar(marcar[2], "OnClick", System.EventArgs.Empty);
                // dois cliques rápidos no VSync: marca e desmarca (WM_LBUTTONDOWN, UP, DBLCLK, UP)
                foreach (int msg in new[] { 0x201, 0x202, 0x203, 0x202 })
                    Ajuda.Chamar(marcar[0], "WndProc", Message.Create(marcar[0].Handle, msg, (System.IntPtr)(msg & 1), (System.IntPtr)0xA000A));
                // Ending unchecked shows that the double-click message counts as a second toggle,
                // saved as VSync=0.
                Assert.False(marcar[0].Marcado);
                Assert.True(nivel[1].Enabled);
                // A press at the slider's right edge gives MusicLevel=9.
                Ajuda.Chamar(nivel[1], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, nivel[1].Width, 5, 0));
                Ajuda.Chamar(nivel[0], "OnKeyDown", new KeyEventArgs(Keys.Left));
                var salvar = op.Controls.OfType<BotaoOuro>().Single(b => b.Text == "Salvar");
                Ajuda.Chamar(salvar, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                Assert.Equal(DialogResult.OK, op.DialogResult);
            }
            // Missing keys are added inside their own sections, [Outro] survives, and
            // LangSelection keeps its leading space but takes the item's spelling.
            Assert.Equal("[Window]\r\nResolution=3\r\nWindowMode=0\r\nBorderless=0\r\n[Video]\r\nMaxFPS=75\r\nVSync=0\r\n"
                + "[Sound]\r\nEnableMusic=1\r\nEnableSound=1\r\nSoundLevel=3\r\nMusicLevel=9\r\n"
                + "[Language]\r\nLangSelection= Eng\r\n[Outro]\r\nX=1\r\n[Launcher]\r\nAfterPlay=1\r\n", File.ReadAllText(ini));
        }
    }
}
