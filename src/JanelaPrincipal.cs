using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace JaldeZa
{
    /// <summary>
    /// A tela única do launcher: janela sem borda, arte de fundo e tudo desenhado à mão.
    /// As medidas são lógicas (960x560) e escalonadas no Graphics.
    /// </summary>
    sealed class JanelaPrincipal : Form
    {
        public const string Titulo = "JallaRio Launcher";

        const int LW = 960, LH = 560;                 // tamanho lógico da tela
        const int WS_MINIMIZEBOX = 0x20000;

        static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        static readonly RectangleF RNoticias = new RectangleF(
            22, 62, 272, 336);                                    // caixa das novidades
        static readonly RectangleF RConteudo = new RectangleF(
            RNoticias.X + 14, RNoticias.Y + 48, RNoticias.Width - 26, RNoticias.Height - 56);
        static readonly RectangleF RStatus = new RectangleF(0, 418, 640, 82);   // barra de status

        readonly float S;                                             // escala da janela

        readonly string _exe, _iniForcado;
        readonly bool _depoisDeAtualizar;
        readonly bool _foto;                                          // foto: desenha, não faz rede
        LauncherConfig _cfg;

        readonly Bitmap _arte;                                        // fundo.jpg original
        Bitmap _cache;

        // Estado
        string _status = "Iniciando...";
        string _detalhe = "";
        string _porcento = "";
        /// <summary>
        /// This is a sentinel, not a time. Any value of 0 or more is the measured ping in
        /// milliseconds, and PintarServidor picks its text and color from these three cases.
        /// </summary>
        int _ping = -2;                       // -2 verificando, -1 offline
        float _progresso;
        List<Noticia> _noticias;
        float _rolagem, _alturaNoticias;
        bool _atualizando;

        // Botões
        readonly List<Botao> _botoes = new List<Botao>();
        readonly Botao _jogar, _verificar;
        Botao _hover, _apertado;

        System.Windows.Forms.Timer _timerPing;
        readonly CancellationTokenSource _cancelar = new CancellationTokenSource();

        readonly Font _fTexto  = Tema.Fonte(13, FontStyle.Regular, "Segoe UI");
        readonly Font _fTextoB = Tema.Fonte(14, FontStyle.Bold, "Segoe UI");
        readonly Font _fPequeno= Tema.Fonte(11.5f, FontStyle.Regular, "Segoe UI");
        readonly Font _fBotao  = Tema.Fonte(12.5f, FontStyle.Bold, "Segoe UI");
        readonly Font _fStatus = Tema.Fonte(14.5f, FontStyle.Bold, "Segoe UI");
        readonly Font _fCabecalho = Tema.Fonte(15f, FontStyle.Bold, "Palatino Linotype");
        readonly FontFamily _palatino = Tema.Familia("Palatino Linotype");

        public JanelaPrincipal(LauncherConfig cfg, string exe, string iniForcado,
            bool depoisDeAtualizar, bool foto)
        {
            _cfg = cfg;
            _exe = exe;
            _iniForcado = iniForcado;
            _depoisDeAtualizar = depoisDeAtualizar;
            _foto = foto;

            float escala = Tema.EscalaSistema();
            var area = Screen.PrimaryScreen.WorkingArea;
            // The scale is the system scale, capped so the logical 960x560 window fits in 95% of
            // the work area. For example, a 1366x728 work area gives 1366*0.95/960 ≈ 1.35 and
            // 728*0.95/560 ≈ 1.235. A system scale of 1.5 therefore drops to about 1.235.
            escala = Math.Min(escala, Math.Min(area.Width * 0.95f / LW, area.Height * 0.95f / LH));
            // Never below 0.75, even if that makes the window larger than a very small work area.
            S = Math.Max(0.75f, escala);

            Text = Titulo;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = foto ? FormStartPosition.Manual : FormStartPosition.CenterScreen;
            // Places the window far off every screen so it can be rendered without being seen.
            if (foto) Location = new Point(-30000, -30000);           // na foto ela nem aparece
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size((int)Math.Round(LW * S), (int)Math.Round(LH * S));
            BackColor = Tema.Fundo;
            Icon = Tema.Icone();
            KeyPreview = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            _arte = Tema.Recurso("fundo.jpg");

            _jogar = new Botao { R = new RectangleF(690, 436, 244, 78),
                Texto = "JOGAR", Tipo = 1, Acao = Jogar };
            _verificar = new Botao { R = new RectangleF(248, 508, 104, 32), Texto = "Verificar",
                Acao = () => IniciarAtualizacao(true) };

            _botoes.Add(_jogar);
            _botoes.Add(new Botao { R = new RectangleF(26, 508, 100, 32),
                Texto = "Opções", Acao = AbrirOpcoes });
            _botoes.Add(new Botao { R = new RectangleF(132, 508, 110, 32),
                Texto = "Abrir pasta", Acao = AbrirPasta });
            _botoes.Add(_verificar);
            _botoes.Add(new Botao { R = new RectangleF(358, 508, 80, 32),
                Texto = "Sair", Acao = Close });
            _botoes.Add(new Botao { R = new RectangleF(882, 10, 32, 28), Tipo = 2,
                Acao = () => WindowState = FormWindowState.Minimized });
            _botoes.Add(new Botao { R = new RectangleF(918, 10, 32, 28), Tipo = 3,
                Acao = Close });
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Sem borda, mas ainda minimiza pela barra de tarefas.
                p.Style |= WS_MINIMIZEBOX;
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tema.JanelaWin11(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Na foto: só desenha. Nada de rede, timer nem botão.
            if (_foto) return;

            AtualizarPing();
            // The server status is refreshed every 30 seconds, starting after the immediate first
            // check.
            _timerPing = new System.Windows.Forms.Timer { Interval = 30000 };
            _timerPing.Tick += (s, a) => AtualizarPing();
            _timerPing.Start();

            CarregarNoticias();
            IniciarAtualizacao(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels first, so an update still running sees the token before the form and its
            // handle go away.
            _cancelar.Cancel();
            if (_timerPing != null) _timerPing.Stop();
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------ trabalho em segundo plano

        /// <summary>Roda em thread e devolve na da tela. Erro cai no fallback em vez de derrubar.</summary>
        void EmSegundoPlano<T>(Func<T> trabalho, Action<T> depois)
        {
            // The work runs on a pool thread. If it throws, the callback still runs on the UI
            // thread with default(T), so every `depois` must accept that default (null for
            // reference results).
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T resultado = default(T);
                try { resultado = trabalho(); }
                catch (Exception ex) { Log.Info("Erro em segundo plano: " + ex.Message); }
                // The callback is always marshalled, so the continuations may freely touch fields
                // and call Invalidate.
                NaTela(() => depois(resultado));
            });
        }

        void NaTela(Action a)
        {
            // After close or before the handle exists, BeginInvoke cannot run, so late results
            // from the background are silently dropped.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }   // fechou no meio da conta
        }

        void AtualizarPing()
        {
            // IP and port are copied now because _cfg can be replaced by FimAtualizacao while the
            // ping is still in flight.
            string ip = _cfg.ServerIP;
            int porta = _cfg.ServerPort;
            EmSegundoPlano(() => StatusServidor.Ping(ip, porta, 2000),
                ms => { _ping = ms; Invalidate(Tela(new RectangleF(620, 6, 340, 40))); });
        }

        void CarregarNoticias()
        {
            string url = _cfg.UpdateUrl;
            EmSegundoPlano(() =>
            {
                // An empty UpdateUrl, a download error and an empty list all fall back to the
                // offline news. The news box therefore never stays empty once loading ends.
                if (string.IsNullOrEmpty(url)) return Novidades.Offline();
                try { var n = Novidades.Baixar(url); return n.Count > 0 ? n : Novidades.Offline(); }
                catch (Exception e) { Log.Info("news.json: " + e.Message); return Novidades.Offline(); }
            }, n =>
            {
                _noticias = n;
                // Resets the scroll, because the old offset may exceed the height of the new list.
                _rolagem = 0;
                Invalidate(Tela(RNoticias));
            });
        }

        // ------------------------------------------------------------------ atualização

        void IniciarAtualizacao(bool verificarTudo)
        {
            // This guard keeps two update runs from starting together, for example the automatic
            // one from OnShown and a click on Verificar.
            if (_atualizando) return;
            _atualizando = true;
            _porcento = "";
            _progresso = 0;
            AtualizarBotoes();

            var at = new Atualizador(_cfg.UpdateUrl, _cfg.ClientDir, _exe, !_depoisDeAtualizar);
            // Progress events arrive on the worker thread and are only applied on the UI thread.
            at.Progresso += p => NaTela(() => MostrarProgresso(p));
            CancellationToken token = _cancelar.Token;
            EmSegundoPlano(() => at.Executar(verificarTudo, token), FimAtualizacao);
        }

        static string MB(long bytes)
        {
            double mb = bytes / 1048576.0;
            // Sizes below 10 MB keep one decimal, and larger ones are whole numbers, in pt-BR
            // format. For example, 5242880 bytes gives "5,0 MB" and 52428800 bytes gives "50 MB".
            return mb.ToString(bytes < 10485760 ? "0.0" : "0", PtBr) + " MB";
        }

        void MostrarProgresso(Progresso p)
        {
            // Ignores progress messages that are queued after FimAtualizacao has already shown the
            // final state.
            if (!_atualizando) return;
            switch (p.Fase)
            {
                case Fase.Conectando:
                    _status = "Procurando atualizações...";
                    _detalhe = _cfg.UpdateUrl;
                    _progresso = 0;
                    break;
                case Fase.Verificando:
                    _status = "Verificando arquivos...";
                    _detalhe = p.Atual.ToString("N0", PtBr) + " de " + p.Total.ToString("N0", PtBr) + " arquivos";
                    // Guards against division by zero when the file count is still unknown.
                    _progresso = p.Total > 0 ? (float)p.Atual / p.Total : 0;
                    _porcento = ((int)(_progresso * 100)) + "%";
                    break;
                case Fase.Baixando:
                    _status = "Baixando atualização...";
                    _detalhe = p.Atual.ToString("N0", PtBr) + " de " + p.Total.ToString("N0", PtBr) +
                        " arquivos  ·  " + MB(p.Bytes) + " de " + MB(p.BytesTotal);
                    // Clamped to 1, because the bytes received can exceed the announced total.
                    _progresso = p.BytesTotal > 0 ? Math.Min(1f, (float)p.Bytes / p.BytesTotal) : 0;
                    _porcento = ((int)(_progresso * 100)) + "%";
                    break;
                default:
                    return;
            }
            Invalidate(Tela(RStatus));
        }

        void FimAtualizacao(ResultadoUpdate res)
        {
            _atualizando = false;
            // A null result means the background work threw (see EmSegundoPlano), so it is shown
            // as a generic error.
            if (res == null) res = new ResultadoUpdate { Status = StatusUpdate.Erro, Mensagem = "erro inesperado (veja o launcher.log)" };

            // Pode ter vindo configuração nova na atualização.
            try { _cfg = LauncherConfig.Carregar(_cfg.LauncherDir, _iniForcado); } catch { }
            _cfg.GarantirConnect();

            switch (res.Status)
            {
                case StatusUpdate.EmDia:
                    _status = "Jogo atualizado";
                    _detalhe = "Versão " + res.Versao;
                    _progresso = 1f;
                    _porcento = "100%";
                    break;
                case StatusUpdate.Atualizou:
                    _status = "Atualização concluída";
                    _detalhe = (res.Baixados == 1 ? "1 arquivo atualizado"
                        : res.Baixados.ToString("N0", PtBr) + " arquivos atualizados") +
                        "  ·  versão " + res.Versao;
                    _progresso = 1f;
                    _porcento = "100%";
                    break;
                case StatusUpdate.Offline:
                    _status = "Servidor de atualização offline";
                    _detalhe = "Dá para jogar com os arquivos atuais.";
                    _progresso = 0;
                    _porcento = "";
                    break;
                case StatusUpdate.Desligado:
                    _status = "Atualização automática desligada";
                    _detalhe = "UpdateUrl vazio no launcher.ini.";
                    _progresso = 0;
                    _porcento = "";
                    break;
                default:
                    _status = "Falha na atualização";
                    _detalhe = res.Mensagem;
                    _porcento = "";
                    break;
            }

            // The photo mode never swaps the executable.
            if (res.LauncherNovo && !_foto)
            {
                // Pinta a tela antes do processo sumir.
                _status = "Atualizando o launcher...";
                // Update() paints right away. Without it, the message would not appear before the
                // process exits.
                Invalidate();
                Update();
                // If the swap fails, the current launcher keeps running and only the detail line
                // is changed.
                if (AutoAtualizacao.Trocar(_exe))
                {
                    AutoAtualizacao.Reabrir(_exe, _iniForcado);
                    Close();
                    return;
                }
                _detalhe = "O launcher novo entra na próxima vez que você abrir.";
            }

            // This check runs after every result, with the freshly reloaded paths. It overrides
            // any status shown above.
            if (!File.Exists(_cfg.MainExe))
            {
                _status = "Jogo não encontrado";
                _detalhe = "Falta o main.exe nesta pasta. Clique em Verificar com o servidor de atualização no ar.";
            }

            AtualizarBotoes();
            Invalidate();
        }

        void AtualizarBotoes()
        {
            _jogar.Ativo = !_atualizando;
            // Verificar stays disabled when there is no update URL, because there would be nothing
            // to check against.
            _verificar.Ativo = !_atualizando && !string.IsNullOrEmpty(_cfg.UpdateUrl);
            Invalidate();
        }

        // ------------------------------------------------------------------ ações

        void Jogar()
        {
            // This is also reached from the Enter key, so it repeats the guard instead of relying
            // only on the button being disabled.
            if (_atualizando) return;
            if (!File.Exists(_cfg.MainExe))
            {
                MessageBox.Show(this, "Não achei o main.exe em:\n" + _cfg.ClientDir +
                    "\n\nClique em Verificar para baixar o jogo.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            _cfg.GarantirConnect();
            try
            {
                Process.Start(new ProcessStartInfo(_cfg.MainExe)
                {
                    WorkingDirectory = _cfg.ClientDir,   // o jogo roda a partir da pasta dele
                    UseShellExecute = false
                });
                Log.Info("Jogo aberto: " + _cfg.MainExe);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Não deu para abrir o jogo:\n" + e.Message, Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // After a successful start, the launcher either minimizes or closes, depending on the
            // configuration.
            if (_cfg.MinimizarAoJogar()) WindowState = FormWindowState.Minimized;
            else Close();
        }

        void AbrirOpcoes()
        {
            using (var dlg = new JanelaOpcoes(_cfg.ConfigIni, S, true))
                dlg.ShowDialog(this);
        }

        void AbrirPasta()
        {
            try
            {
                Directory.CreateDirectory(_cfg.ClientDir);
                Process.Start("explorer.exe", "\"" + _cfg.ClientDir + "\"");
            }
            catch (Exception e) { Log.Info("Abrir pasta: " + e.Message); }
        }

        // ------------------------------------------------------------------ foto

        /// <summary>
        /// Deixa a janela pronta pra uma foto: servidor, novidades, status.
        /// progressoDemo -1 é o estado real (só procurando atualização); de 0 a 100 simula um
        /// download no meio do caminho, pra conferir a barra de progresso.
        /// </summary>
        public void PrepararFoto(int progressoDemo)
        {
            // Photo mode does everything synchronously on the UI thread, since nothing here is
            // drawn until the capture.
            _ping = StatusServidor.Ping(_cfg.ServerIP, _cfg.ServerPort, 2000);
            try { _noticias = string.IsNullOrEmpty(_cfg.UpdateUrl) ? Novidades.Offline() : Novidades.Baixar(_cfg.UpdateUrl); }
            catch { _noticias = Novidades.Offline(); }
            if (_noticias.Count == 0) _noticias = Novidades.Offline();

            if (progressoDemo >= 0)
            {
                // Simula um download no meio do caminho.
                _atualizando = true;
                AtualizarBotoes();
                // The fake download is 50331648 bytes in 37 files. For example, with progressoDemo
                // = 50 this gives 25165824 bytes and file 18 of 37.
                long tot = 50331648;
                long baixado = tot * progressoDemo / 100;
                MostrarProgresso(new Progresso { Fase = Fase.Baixando,
                    Atual = 37 * progressoDemo / 100, Total = 37,
                    Bytes = baixado, BytesTotal = tot });
            }
            else
            {
                var at = new Atualizador(_cfg.UpdateUrl, _cfg.ClientDir, _exe, false);
                // MostrarProgresso and FimAtualizacao expect an update to be running, so the flag
                // is set before the call.
                _atualizando = true;
                FimAtualizacao(at.Executar(false, CancellationToken.None));
            }
        }

        // ------------------------------------------------------------------ escala e fundo

        /// <summary>Retângulo lógico (960x560) pra pixels da tela, com folga de 2 px.</summary>
        Rectangle Tela(RectangleF logico)
        {
            // Converts a logical rectangle to screen pixels, grown by 2 px on every side so
            // antialiased edges and strokes are also repainted. For example, with S = 1.25,
            // (620,6,340,40) becomes (773,5.5,429,54) before rounding.
            return Rectangle.Round(new RectangleF(logico.X * S - 2, logico.Y * S - 2,
                logico.Width * S + 4, logico.Height * S + 4));
        }

        PointF Logico(Point p)
        {
            // This is the inverse of Tela without the padding. Mouse positions must pass through
            // here before any test against a button or box, since those are all in logical units.
            return new PointF(p.X / S, p.Y / S);
        }

        Botao BotaoEm(PointF p)
        {
            // Returns the first button in list order that contains the point. The rectangles do
            // not overlap, so order only matters if one is added that does.
            foreach (Botao b in _botoes) if (b.R.Contains(p)) return b;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Botao novo = BotaoEm(Logico(e.Location));
            // Repaints only when the hovered button changes, so plain mouse movement costs
            // nothing.
            if (!ReferenceEquals(novo, _hover))
            {
                if (_hover != null) Invalidate(Tela(_hover.R));
                _hover = novo;
                if (novo != null) Invalidate(Tela(novo.R));
                // The hand cursor appears only over enabled buttons.
                Cursor = novo != null && novo.Ativo ? Cursors.Hand : Cursors.Default;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != null) Invalidate(Tela(_hover.R));
            _hover = null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Botao b = BotaoEm(Logico(e.Location));
            if (b != null)
            {
                // Pressing a disabled button does nothing, and it does not start a window drag
                // either.
                if (b.Ativo) { _apertado = b; Invalidate(Tela(b.R)); }
            }
            else Tema.Arrastar(this);   // resto da janela arrasta ela
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Botao apertado = _apertado;
            _apertado = null;
            if (apertado == null) return;
            Invalidate(Tela(apertado.R));
            // Só dispara se o mouse terminou soltando em cima dele.
            if (apertado.Ativo && apertado.R.Contains(Logico(e.Location))) apertado.Acao();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // The wheel scrolls the news only while the pointer is over the news box.
            if (!RNoticias.Contains(Logico(e.Location))) return;
            float max = Math.Max(0, _alturaNoticias - RConteudo.Height);
            // Each 120-unit wheel notch moves 42 logical units, clamped to 0..(content height −
            // visible height). For example, one notch down (Delta −120) adds 42 to _rolagem.
            _rolagem = Math.Max(0, Math.Min(max, _rolagem - e.Delta / 120f * 42));
            Invalidate(Tela(RNoticias));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter starts the game only while the JOGAR button is enabled.
            if (e.KeyCode == Keys.Return && _jogar.Ativo) { Jogar(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        // ------------------------------------------------------------------ pintura

        /// <summary>Fundo e caixa de novidades, do tamanho da janela.</summary>
        Bitmap MontarFundo()
        {
            // The bitmap is built in physical pixels with the scale applied inside. OnPaint
            // therefore draws it unscaled, before setting its own transform.
            var bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Tema.Qualidade(g);
                g.ScaleTransform(S, S);
                if (_arte != null) g.DrawImage(_arte, 0, 0, LW, LH);
                else g.Clear(Tema.Fundo);

                // Caixa das novidades por cima da arte.
                using (GraphicsPath cx = Tema.Arredondado(RNoticias, 6))
                using (var fundo = new SolidBrush(Color.FromArgb(190, 5, 11, 20)))
                using (var borda = new Pen(Color.FromArgb(120, Tema.Ouro), 1f))
                {
                    g.FillPath(fundo, cx);
                    g.DrawPath(borda, cx);
                }
                using (var br = new SolidBrush(Tema.Ouro))
                    g.DrawString("NOVIDADES", _fCabecalho, br, RNoticias.X + 14, RNoticias.Y + 13);
                using (var lb = new LinearGradientBrush(
                    new PointF(RNoticias.X + 14, RNoticias.Y + 40),
                    new PointF(RNoticias.Right - 14, RNoticias.Y + 40),
                    Color.FromArgb(200, Tema.Ouro), Color.FromArgb(0, Tema.Ouro)))
                    g.FillRectangle(lb, RNoticias.X + 14, RNoticias.Y + 40, RNoticias.Width - 28, 1f);

                // Escurece a base: os botões e os textos de status ficam por cima e precisam de fundo.
                using (var esc = new LinearGradientBrush(new RectangleF(0, 400, LW, 160),
                    Color.FromArgb(0, 0, 0, 0), Color.FromArgb(150, 0, 0, 0),
                    LinearGradientMode.Vertical))
                    g.FillRectangle(esc, 0, 400, LW, 160);
            }
            return bmp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // Fundo e caixa das novidades: bitmap montado uma vez só, refeito se o tamanho mudar.
            if (_cache == null || _cache.Width != ClientSize.Width || _cache.Height != ClientSize.Height)
            {
                if (_cache != null) _cache.Dispose();
                _cache = MontarFundo();
            }
            g.DrawImageUnscaled(_cache, 0, 0);
            Tema.Qualidade(g);
            g.ScaleTransform(S, S);

            PintarServidor(g);
            PintarNoticias(g);
            PintarStatus(g);

            foreach (Botao b in _botoes) PintarBotao(g, b);

            using (var fraco = new SolidBrush(Color.FromArgb(120, Tema.TextoFraco)))
            using (var dir = new StringFormat { Alignment = StringAlignment.Far })
                g.DrawString("launcher " + Program.Versao, _fPequeno, fraco,
                    new RectangleF(660, 524, 274, 20), dir);

            // The transform is reset so the 1-pixel frame lands exactly on the client edge at any
            // scale.
            g.ResetTransform();
            using (var borda = new Pen(Tema.OuroEscuro))
                g.DrawRectangle(borda, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        void PintarServidor(Graphics g)
        {
            string txt;
            string ms = "";
            Color cor;
            if (_ping == -2) { txt = "Verificando servidor..."; cor = Tema.Ambar; }
            else if (_ping < 0) { txt = "Servidor offline"; cor = Tema.Vermelho; }
            else { txt = "Servidor online"; ms = _ping + " ms"; cor = Tema.Verde; }

            float w = 230;
            var r = new RectangleF(868 - w, 10, w, 28);
            using (GraphicsPath cx = Tema.Arredondado(r, 14))
            using (var fundo = new SolidBrush(Color.FromArgb(180, 5, 11, 20)))
            using (var borda = new Pen(Color.FromArgb(110, Tema.Ouro), 1f))
            {
                g.FillPath(fundo, cx);
                g.DrawPath(borda, cx);
            }
            float x = r.X + 16, cy = r.Y + r.Height / 2f;
            using (var halo = new SolidBrush(Color.FromArgb(60, cor)))
                g.FillEllipse(halo, x - 8, cy - 8, 16, 16);
            using (var bola = new SolidBrush(cor))
                g.FillEllipse(bola, x - 4.5f, cy - 4.5f, 9, 9);

            using (var br = new SolidBrush(Tema.Texto))
            using (var esq = new StringFormat { LineAlignment = StringAlignment.Center })
                g.DrawString(txt, _fBotao, br, new RectangleF(x + 12, r.Y, r.Width - 40, r.Height), esq);
            if (ms.Length > 0)
                using (var br = new SolidBrush(Tema.OuroClaro))
                using (var dir = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far })
                    g.DrawString(ms, _fBotao, br, new RectangleF(r.X, r.Y, r.Width - 14, r.Height), dir);

            using (var br = new SolidBrush(Color.FromArgb(150, Tema.TextoFraco)))
            using (var dir = new StringFormat { Alignment = StringAlignment.Far })
                g.DrawString(_cfg.ServerIP + ":" + _cfg.ServerPort, _fPequeno, br,
                    new RectangleF(r.X, r.Bottom + 3, r.Width - 14, 16), dir);
        }

        void PintarNoticias(Graphics g)
        {
            // Saves the state so the clip to the news area does not affect the scrollbar or
            // anything painted later.
            GraphicsState st = g.Save();
            g.SetClip(RConteudo);
            // The content is shifted up by the scroll offset, and the clip hides what falls
            // outside the box.
            float y = RConteudo.Y - _rolagem;
            float largura = RConteudo.Width - 12;

            List<Noticia> ns = _noticias;
            if (ns == null)
            {
                using (var carregando = new SolidBrush(Tema.TextoFraco))
                    g.DrawString("Carregando novidades...", _fTexto, carregando, RConteudo.X, y);
                // A height of zero hides the scrollbar while the news is loading.
                _alturaNoticias = 0;
            }
            else
            {
                using (var tit = new SolidBrush(Tema.OuroClaro))
                using (var data = new SolidBrush(Tema.TextoFraco))
                using (var txt = new SolidBrush(Tema.Texto))
                using (var dir = new StringFormat { Alignment = StringAlignment.Far })
                using (var sep = new Pen(Color.FromArgb(50, Tema.Ouro)))
                {
                    float inicio = y;
                    for (int i = 0; i < ns.Count; i++)
                    {
                        Noticia n = ns[i];
                        // Reserves room on the right for the date, plus 8 units of spacing. The
                        // title wraps within what is left.
                        float w = n.Data.Length > 0 ? g.MeasureString(n.Data, _fPequeno).Width + 8 : 0;
                        SizeF tam = g.MeasureString(n.Titulo, _fTextoB, (int)(largura - w));
                        g.DrawString(n.Titulo, _fTextoB, tit, new RectangleF(RConteudo.X, y, largura - w, tam.Height + 2));
                        if (w > 0) g.DrawString(n.Data, _fPequeno, data, new RectangleF(RConteudo.X, y + 2, largura, 18), dir);
                        y += tam.Height + 3;
                        if (n.Texto.Length > 0)
                        {
                            SizeF t = g.MeasureString(n.Texto, _fTexto, (int)largura);
                            g.DrawString(n.Texto, _fTexto, txt, new RectangleF(RConteudo.X, y, largura, t.Height + 2));
                            y += t.Height;
                        }
                        y += 10;
                        // The last item gets no divider and no extra spacing.
                        if (i < ns.Count - 1)
                        {
                            g.DrawLine(sep, RConteudo.X, y - 5, RConteudo.X + largura, y - 5);
                            y += 6;
                        }
                    }
                    // The total content height is measured during painting. OnMouseWheel and the
                    // scrollbar below read it, so scrolling limits only update after a paint.
                    _alturaNoticias = y - inicio;
                }
            }
            g.Restore(st);

            if (_alturaNoticias > RConteudo.Height)
            {
                float trilha = RConteudo.Height;
                // The thumb is proportional to the visible fraction of the content, but never
                // shorter than 24. For example, 672 units of content in the 280-unit box gives
                // 280*280/672 ≈ 116.7.
                float barra = Math.Max(24, trilha * RConteudo.Height / _alturaNoticias);
                float max = _alturaNoticias - RConteudo.Height;
                // The thumb travels the free part of the track in proportion to _rolagem out of
                // its maximum.
                float topo = RConteudo.Y + (trilha - barra) * (max > 0 ? _rolagem / max : 0);
                using (var t = new SolidBrush(Color.FromArgb(40, Tema.Ouro)))
                    g.FillRectangle(t, RConteudo.Right - 3, RConteudo.Y, 3, trilha);
                using (var b = new SolidBrush(Color.FromArgb(170, Tema.Ouro)))
                    g.FillRectangle(b, RConteudo.Right - 3, topo, 3, barra);
            }
        }

        void PintarStatus(Graphics g)
        {
            using (var br = new SolidBrush(Tema.Texto))
                g.DrawString(_status, _fStatus, br, 24, 424);
            if (_porcento.Length > 0)
                using (var br = new SolidBrush(Tema.OuroClaro))
                using (var dir = new StringFormat { Alignment = StringAlignment.Far })
                    g.DrawString(_porcento, _fStatus, br, new RectangleF(26, 424, 610, 24), dir);

            var barra = new RectangleF(26, 452, 610, 12);
            using (GraphicsPath cx = Tema.Arredondado(barra, 6))
            using (var fundo = new SolidBrush(Color.FromArgb(220, 5, 11, 20)))
            using (var borda = new Pen(Color.FromArgb(160, Tema.OuroEscuro), 1f))
            {
                g.FillPath(fundo, cx);
                g.DrawPath(borda, cx);
            }
            // The bar is drawn only for progress above zero. Once drawn, it is at least 10 units
            // wide, so a tiny percentage is still visible.
            if (_progresso > 0)
            {
                var cor = new RectangleF(barra.X + 1.5f, barra.Y + 1.5f,
                    Math.Max(10, (barra.Width - 3) * _progresso), barra.Height - 3);
                using (GraphicsPath cx = Tema.Arredondado(cor, cor.Height / 2))
                using (var lb = new LinearGradientBrush(cor, Color.FromArgb(22, 96, 170), Color.FromArgb(120, 232, 255), LinearGradientMode.Horizontal))
                using (var brilho = new LinearGradientBrush(new RectangleF(cor.X, cor.Y, cor.Width, cor.Height / 2 + 1),
                    Color.FromArgb(110, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                {
                    g.FillPath(lb, cx);
                    g.FillRectangle(brilho, cor.X + 3, cor.Y, cor.Width - 6, cor.Height / 2);
                }
            }

            using (var br = new SolidBrush(Tema.TextoFraco))
            using (var esq = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(_detalhe ?? "", _fPequeno, br, new RectangleF(25, 470, 610, 18), esq);
        }

        void PintarBotao(Graphics g, Botao b)
        {
            // Disabled buttons show no hover. The pressed state only shows while the pointer is
            // still over the pressed button, which matches the rule in OnMouseUp.
            bool hover = ReferenceEquals(b, _hover) && b.Ativo;
            bool apertado = ReferenceEquals(b, _apertado) && hover;
            RectangleF r = b.R;

            if (b.Tipo == 2 || b.Tipo == 3)     // minimizar e fechar
            {
                using (GraphicsPath cx = Tema.Arredondado(r, 4))
                using (var fundo = new SolidBrush(b.Tipo == 3 ? Color.FromArgb(210, 190, 40, 30) : Color.FromArgb(40, 255, 255, 255)))
                using (var caneta = new Pen(hover ? Color.White : Tema.Texto, 1.6f))
                {
                    if (hover) g.FillPath(fundo, cx);
                    float centroX = r.X + r.Width / 2, centroY = r.Y + r.Height / 2;
                    if (b.Tipo == 2) g.DrawLine(caneta, centroX - 6, centroY + 1, centroX + 6, centroY + 1);
                    else { g.DrawLine(caneta, centroX - 5.5f, centroY - 5.5f, centroX + 5.5f, centroY + 5.5f);
                           g.DrawLine(caneta, centroX + 5.5f, centroY - 5.5f, centroX - 5.5f, centroY + 5.5f); }
                }
                return;
            }

            // When disabled during an update, this button turns grey and reads AGUARDE instead of
            // JOGAR.
            if (b.Tipo == 1)                     // Jogar: cápsula metálica
            {
                Color topo, fundo;
                if (!b.Ativo)           { topo = Color.FromArgb(70, 64, 60);   fundo = Color.FromArgb(34, 31, 30); }
                else if (apertado)      { topo = Color.FromArgb(118, 24, 10);  fundo = Color.FromArgb(66, 10, 4); }
                else if (hover)         { topo = Color.FromArgb(214, 64, 28);  fundo = Color.FromArgb(108, 18, 8); }
                else                    { topo = Color.FromArgb(182, 42, 18);  fundo = Color.FromArgb(88, 13, 5); }

                // Brilho atrás do botão, mais forte com o mouse em cima.
                if (b.Ativo && !apertado)
                {
                    var halo = new RectangleF(r.X - 6, r.Y - 6, r.Width + 12, r.Height + 12);
                    using (var cx = Tema.Arredondado(halo, 12))
                    using (var br = new PathGradientBrush(cx)
                    {
                        CenterColor = Color.FromArgb(hover ? 90 : 55, 255, 150, 60),
                        SurroundColors = new[] { Color.FromArgb(0, 255, 150, 60) }
                    })
                        g.FillPath(br, cx);
                }

                using (GraphicsPath cx = Tema.Arredondado(r, 7))
                using (var cor = new LinearGradientBrush(r, topo, fundo, LinearGradientMode.Vertical))
                {
                    g.FillPath(cor, cx);

                    // Fio interno.
                    using (GraphicsPath fio = Tema.Arredondado(
                        new RectangleF(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6), 5))
                    using (var caneta = new Pen(Color.FromArgb(b.Ativo ? 45 : 20, 255, 255, 255), 1f))
                        g.DrawPath(caneta, fio);

                    // Moldura em metal.
                    using (var borda = b.Ativo ? Tema.Metal(r, Tema.CoresOuro)
                        : Tema.Metal(r, new[] { Color.FromArgb(150, 144, 136), Color.FromArgb(80, 76, 72) }))
                    using (var caneta = new Pen(borda, 2.2f))
                        g.DrawPath(caneta, cx);
                }

                // Rótulo em metal, centralizado; o tamanho muda com o estado.
                string rotulo = b.Ativo ? "JOGAR" : "AGUARDE";
                // The label's font size depends on the state, so the label is centered from its
                // measured path bounds instead of from the font.
                float tam = b.Ativo ? 34 : 26;
                using (GraphicsPath tx = Tema.CaminhoTexto(rotulo, _palatino, FontStyle.Bold, tam, PointF.Empty))
                {
                    RectangleF caixa = tx.GetBounds();
                    using (var mt = new Matrix())
                    {
                        // Subtracting caixa.X and caixa.Y removes the offset the glyphs have
                        // inside the path. The pressed state drops the label by 1 unit.
                        mt.Translate(r.X + (r.Width - caixa.Width) / 2 - caixa.X,
                                     r.Y + (r.Height - caixa.Height) / 2 - caixa.Y + (apertado ? 1 : 0));
                        tx.Transform(mt);
                    }
                    Tema.PintarTextoMetal(g, tx, b.Ativo ? Tema.CoresOuro
                        : new[] { Color.FromArgb(200, 194, 186), Color.FromArgb(120, 114, 108) }, 1.8f);
                }
                return;
            }

            using (GraphicsPath cx = Tema.Arredondado(r, 4))
            using (var fundo = new SolidBrush(
                !b.Ativo ? Color.FromArgb(140, 18, 22, 28)
                : apertado ? Color.FromArgb(220, 8, 26, 44)
                : hover ? Color.FromArgb(220, 22, 66, 104)
                : Color.FromArgb(175, 5, 11, 20)))
            using (var caneta = new Pen(
                !b.Ativo ? Color.FromArgb(90, 120, 112, 100) : hover ? Tema.OuroClaro : Color.FromArgb(170, Tema.Ouro), 1f))
            {
                g.FillPath(fundo, cx);
                g.DrawPath(caneta, cx);
            }
            using (var br = new SolidBrush(b.Ativo ? Tema.OuroClaro : Tema.TextoFraco))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(b.Texto, _fBotao, br,
                    new RectangleF(r.X, r.Y + (apertado ? 1 : 0), r.Width, r.Height), sf);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cache != null) _cache.Dispose();
                if (_arte != null) _arte.Dispose();
                if (_timerPing != null) _timerPing.Dispose();
                _cancelar.Dispose();
            }
            base.Dispose(disposing);
        }

        sealed class Botao
        {
            public RectangleF R;
            public string Texto;
            public Action Acao;
            public int Tipo;
            public bool Ativo = true;
        }
    }
}
