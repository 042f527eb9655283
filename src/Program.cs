using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace JaldeZa
{
    static class Program
    {
        public const string Versao = "1.0.0";

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string titulo);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        static bool Tem(string[] args, string nome)
        {
            foreach (string a in args)
                if (string.Equals(a, nome, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Valor de um parâmetro no formato "--ini caminho".
        static string Valor(string[] args, string nome)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], nome, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // The DPI call is wrapped so a failure is ignored and startup continues.
            try { SetProcessDPIAware(); } catch { }

            string exe = Path.GetFullPath(Application.ExecutablePath);
            bool updated = Tem(args, "--updated");
            bool headless = Tem(args, "--update-headless");
            string foto = Valor(args, "--screenshot");
            string iniForcado = Valor(args, "--ini");

            // Lixo de launchers já aposentados.
            AutoAtualizacao.LimparAntigo(exe);

            // Se há um launcher novo pendente, troca e reabre antes de subir a janela.
            if (!updated && !headless && foto == null && AutoAtualizacao.Pendente(exe) && AutoAtualizacao.Trocar(exe))
            {
                // The new launcher is started, and this process exits at once.
                AutoAtualizacao.Reabrir(exe, iniForcado);
                return 0;
            }

            // The configuration must load before the Mutex, because the Mutex name depends on
            // ClientDir.
            LauncherConfig cfg = LauncherConfig.Carregar(Path.GetDirectoryName(exe), iniForcado);

            if (headless)
            {
                // Sem interface: só verifica e atualiza.
                try { Log.Console = AttachConsole(-1) || Console.IsOutputRedirected; } catch { Log.Console = true; }
                // The headless log goes to the game folder, with console output only when a
                // console was attached or output is redirected, or without kernel32 (Mono), where the
                // process already writes to the terminal it was started from.
                Log.Iniciar(Path.Combine(cfg.ClientDir, "launcher.log"));
                return Headless(cfg, exe, Tem(args, "--verificar-tudo"));
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (foto != null)
            {
                Log.Iniciar(Path.Combine(Path.GetTempPath(), "NorlaZa-launcher-foto.log"));
                return Foto(cfg, exe, iniForcado, foto, Valor(args, "--progresso"), Valor(args, "--opcoes"));
            }

            // ClientDir is lowercased so paths that differ only in case share one Mutex. Local\
            // limits it to the current session.
            using (Mutex unico = new Mutex(false,
                @"Local\NorlaZaLauncher-" + Fnv(cfg.ClientDir.ToLowerInvariant())))
            {
                bool dono;
                // After an update, this waits up to 10 s for the previous launcher to release the
                // Mutex, and otherwise does not wait. An abandoned Mutex still counts as owned.
                try { dono = unico.WaitOne(updated ? 10000 : 0); }
                catch (AbandonedMutexException) { dono = true; }

                if (!dono)
                {
                    // Já existe um launcher aberto: traz a janela dele para a frente.
                    IntPtr h = FindWindow(null, JanelaPrincipal.Titulo);
                    // Command 9 restores the window if it is minimized before bringing it forward.
                    if (h != IntPtr.Zero) { ShowWindow(h, /*SW_RESTORE*/9); SetForegroundWindow(h); }
                    return 0;
                }
                Log.Iniciar(Path.Combine(cfg.ClientDir, "launcher.log"));
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                    { Log.Info("ERRO: " + e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                    { Log.Info("ERRO: " + e.ExceptionObject); };
                // ReleaseMutex is reached only when this process owns the Mutex.
                try { Application.Run(new JanelaPrincipal(cfg, exe, iniForcado, updated, false)); }
                finally { unico.ReleaseMutex(); }
            }
            return 0;
        }

        // FNV-1a da pasta do jogo. Nomeia o Mutex, assim há um só launcher por instalação.
        static string Fnv(string s)
        {
            // These are the 32-bit FNV-1a offset basis and prime. uint arithmetic wraps, and "x8"
            // always gives 8 hex digits.
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h.ToString("x8");
        }

        static int Headless(LauncherConfig cfg, string exe, bool verificarTudo)
        {
            Log.Info("Modo sem janela: pasta " + cfg.ClientDir + ", servidor de atualização " + cfg.UpdateUrl);
            var u = new Atualizador(cfg.UpdateUrl, cfg.ClientDir, exe, podeAutoAtualizar: true);
            // One line is logged per tenth of progress, using integer division. For example, 37 of
            // 120 gives 370 / 120 = 3.
            int ultimo = -1;
            u.Progresso += delegate(Progresso p)
            {
                if (p.Fase == Fase.Baixando && p.Total > 0 && p.Atual * 10 / p.Total != ultimo)
                {
                    ultimo = p.Atual * 10 / p.Total;
                    Log.Info("  baixando " + p.Atual + "/" + p.Total + " (" + (p.Bytes / 1024) + " KB)");
                }
            };
            var r = u.Executar(verificarTudo, CancellationToken.None);
            // O pacote pode ter mexido no Config.ini; relê a configuração antes de seguir.
            cfg = LauncherConfig.Carregar(cfg.LauncherDir, cfg.IniPath);
            // The connection entry is ensured on the reloaded configuration.
            cfg.GarantirConnect();
            Log.Info("Resultado: " + r.Status + ", " + r.Baixados + " arquivo(s), versão " + r.Versao
                + (r.LauncherNovo ? ", launcher novo" : "") + (r.Mensagem.Length > 0 ? " - " + r.Mensagem : ""));
            // Se chegou um launcher novo, troca aqui mesmo e sai com o código 3.
            if (r.LauncherNovo && AutoAtualizacao.Trocar(exe)) return 3;
            // Exit codes are 0 for up to date or updated, 2 for offline, 4 for disabled, 1 for
            // anything else, and 3 for a swapped launcher.
            switch (r.Status)
            {
                case StatusUpdate.EmDia:
                case StatusUpdate.Atualizou: return 0;
                case StatusUpdate.Offline: return 2;
                case StatusUpdate.Desligado: return 4;
                default: return 1;
            }
        }

        static int Foto(LauncherConfig cfg, string exe, string iniForcado, string png, string progresso,
            string pngOpcoes)
        {
            // A missing or non-numeric progress value becomes -1.
            int p; if (!int.TryParse(progresso, out p)) p = -1;
            using (var form = new JanelaPrincipal(cfg, exe, iniForcado, true, true))
            {
                // Reading Handle forces window creation before PrepararFoto and drawing.
                var h = form.Handle;
                form.PrepararFoto(p);
                Salvar(form, png);
            }
            if (pngOpcoes != null)
            {
                // Aberta fora da tela só para fotografar (não passa por ShowDialog).
                using (var op = new JanelaOpcoes(cfg.ConfigIni, Tema.EscalaSistema(), false))
                {
                    op.StartPosition = FormStartPosition.Manual;
                    // The position is off screen so the window is never seen.
                    op.Location = new Point(-30000, -30000);
                    var h = op.Handle;
                    Salvar(op, pngOpcoes);
                }
            }
            return 0;
        }

        // Renderiza a janela (incluindo os controles filhos) em um Bitmap e salva como PNG.
        static void Salvar(Control c, string png)
        {
            using (Bitmap bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                // Cada controle filho é desenhado de novo por cima, no seu lugar.
                foreach (Control f in c.Controls) f.DrawToBitmap(bmp, f.Bounds);
                string pasta = Path.GetDirectoryName(Path.GetFullPath(png));
                // GetDirectoryName can return null or empty for a root path. In that case no
                // folder is created.
                if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            Log.Info("Foto: " + png);
        }
    }
}
