/*
 * Shows a borderless modal settings dialog that reads the game's Config.ini into custom
 * gold-themed controls and writes them back on save. The constructor places every control at fixed
 * unscaled coordinates multiplied by the scale factor S, wires the buttons and the enable toggles,
 * and only then calls Carregar, so item lists and indexes are filled once all controls exist.
 * Salvar reloads the file, writes each key, saves only when the document reports a change, and
 * closes with OK. Cancel, the close button and Escape close with Cancel. OnPaint draws the header,
 * section titles and border in the same unscaled units under a scale transform.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace JaldeZa
{
    // Opções, em modal no launcher.
    internal sealed class JanelaOpcoes : Form
    {
        /// <summary>
        /// Logical client size in unscaled units: P converts it to pixels for layout, while OnPaint
        /// uses it directly after ScaleTransform.
        /// </summary>
        const int LW = 470, LH = 524;

        readonly float S;
        readonly string _configIni;

        /// <summary>
        /// Parallel with ResAlt: entry i is ResLarg[i] by ResAlt[i], and the Resolution key stores
        /// this index rather than the pixel size, so reordering entries changes what existing files
        /// mean; 1280 appears twice (1280 x 1024 and 1280 x 720).
        /// </summary>
        static readonly int[] ResLarg = { 640, 800, 1024, 1280, 1280, 1366, 1600, 1920 };
        static readonly int[] ResAlt = { 480, 600, 768, 1024, 720, 768, 900, 1080 };
        static readonly string[] Modos = { "Janela", "Janela sem borda", "Tela cheia" };
        static readonly string[] Idiomas = { "Português", "English", "Español" };
        /// <summary>
        /// CodIdioma[i] is the code saved for Idiomas[i], so both arrays must keep the same order.
        /// </summary>
        static readonly string[] CodIdioma = { "Por", "Eng", "Spn" };
        static readonly string[] AoJogar = { "Fechar o launcher", "Minimizar o launcher" };
        /// <summary>
        /// FPS choices, where 0 means no limit; Carregar may add a value read from the file, so the
        /// selector index must be mapped back through this per-instance list when saving.
        /// </summary>
        readonly List<int> _fps = new List<int> { 60, 120, 144, 240, 0 };
        /// <summary>
        /// When false, save errors are only logged and no message box is shown.
        /// </summary>
        readonly bool _interativo;

        readonly SeletorOuro _res, _modo, _fpsSel, _idioma, _aoJogar;
        readonly MarcarOuro _vsync, _som, _musica;
        readonly DeslizanteOuro _somNivel, _musicaNivel;
        readonly BotaoOuro _salvar, _cancelar, _fechar;

        public JanelaOpcoes(string configIni, float escala, bool interativo = true)
        {
            S = escala; _configIni = configIni;
            _interativo = interativo;
            Text = "Opções"; FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Tema.Painel; ForeColor = Tema.Texto;
            // At scale 1.5 this gives a 705 x 786 pixel client area.
            ClientSize = new Size(P(LW), P(LH));
            KeyPreview = true; DoubleBuffered = true;
            Icon = Tema.Icone();

            _res = Seletor(82);
            _modo = Seletor(118);
            _fpsSel = Seletor(154);
            // The VSync box spans 414 units because its row has no slider beside it.
            _vsync = Marcar("Sincronização vertical (VSync)", 190, 414);
            // Checkbox and slider share row 252: the box is 150 units wide at x 34, the slider
            // sits at x 196.
            _som = Marcar("Efeitos sonoros", 252, 150); _somNivel = Deslizante(252);
            _musica = Marcar("Música", 288, 150); _musicaNivel = Deslizante(288);
            _idioma = Seletor(354);
            _aoJogar = Seletor(390);

            Rotulo("Resolução", 82);
            Rotulo("Modo de tela", 118);
            Rotulo("FPS máximo", 154);
            Rotulo("Idioma do jogo", 354);
            Rotulo("Ao clicar em JOGAR", 390);

            // Buttons sit 54 units above the bottom edge, Cancel and Save side by side with a
            // 10-unit gap.
            _cancelar = new BotaoOuro(S, "Cancelar") { Bounds = R(218, LH - 54, 110, 34) };
            _salvar = new BotaoOuro(S, "Salvar", true) { Bounds = R(338, LH - 54, 110, 34) };
            _fechar = new BotaoOuro(S, "×")
            {
                Bounds = R(LW - 42, 12, 28, 26), TabStop = false,
                Font = Tema.Fonte(17f * S, FontStyle.Bold)
            };
            _cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            _fechar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            _salvar.Click += delegate { Salvar(); };
            Controls.AddRange(new Control[] { _cancelar, _salvar, _fechar });

            // Each level slider is disabled while its checkbox is unticked; Carregar applies the
            // same rule once after loading.
            _som.Mudou += delegate { _somNivel.Enabled = _som.Marcado; };
            _musica.Mudou += delegate { _musicaNivel.Enabled = _musica.Marcado; };

            Carregar();
        }

        /// <summary>
        /// Rounds to the nearest pixel with Math.Round's default to-even rule: with S = 1.25, P(82)
        /// = round(102.5) = 102.
        /// </summary>
        int P(float v) { return (int)Math.Round(v * S); }
        Rectangle R(float x, float y, float w, float h)
        { return new Rectangle(P(x), P(y), P(w), P(h)); }

        /// <summary>
        /// Selectors and sliders share the right column at x 196, lining up with the labels that
        /// Rotulo places at x 34.
        /// </summary>
        SeletorOuro Seletor(int y)
        {
            var s = new SeletorOuro(S) { Bounds = R(196, y, 252, 30) };
            Controls.Add(s); return s;
        }
        MarcarOuro Marcar(string texto, int y, int largura)
        {
            var m = new MarcarOuro(S, texto) { Bounds = R(34, y, largura, 30) };
            Controls.Add(m); return m;
        }
        DeslizanteOuro Deslizante(int y)
        {
            var d = new DeslizanteOuro(S) { Bounds = R(196, y, 252, 30) };
            Controls.Add(d); return d;
        }
        void Rotulo(string texto, int y)
        {
            Controls.Add(new Label
            {
                Text = texto, Bounds = R(34, y, 160, 30),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Tema.Painel, ForeColor = Tema.Texto,
                Font = Tema.Fonte(12.5f * S), AutoSize = false
            });
        }

        /// <summary>
        /// Returns v when it lies inside min..max inclusive, otherwise the fallback: Faixa(12, 0,
        /// 7, 5) gives 5.
        /// </summary>
        static int Faixa(int v, int min, int max, int padrao)
        { return v >= min && v <= max ? v : padrao; }

        /// <summary>
        /// A missing or unreadable file becomes an empty document, so every control then takes the
        /// default passed to LerInt or Ler.
        /// </summary>
        void Carregar()
        {
            IniDocument ini;
            try { ini = IniDocument.Carregar(_configIni); }
            catch { ini = new IniDocument(); }

            // Resolutions larger than the primary screen stay selectable but get a suffix: on a
            // 1366 x 768 screen, 1280 x 1024, 1600 x 900 and 1920 x 1080 are marked.
            var tela = Screen.PrimaryScreen.Bounds.Size;
            var nomes = new string[ResLarg.Length];
            for (int i = 0; i < nomes.Length; i++)
                nomes[i] = ResLarg[i] + " x " + ResAlt[i]
                    + (ResLarg[i] > tela.Width || ResAlt[i] > tela.Height ? "  (maior que a tela)" : "");
            _res.Itens = nomes;
            // Index 5 (1366 x 768) is both the default and the fallback for an out-of-range index.
            _res.Indice = Faixa(ini.LerInt("Window", "Resolution", 5), 0, ResLarg.Length - 1, 5);

            _modo.Itens = Modos;
            bool janela = ini.LerInt("Window", "WindowMode", 1) != 0;
            bool borda = ini.LerInt("Window", "Borderless", 0) != 0;
            // WindowMode 0 means full screen (index 2) whatever Borderless says; otherwise
            // Borderless picks 1 or 0. Salvar writes the inverse mapping.
            _modo.Indice = !janela ? 2 : (borda ? 1 : 0);

            int fps = ini.LerInt("Video", "MaxFPS", 120);
            // Values other than 0 outside 25..240 become 120; a valid value missing from the list,
            // say 75, is added so it can be shown and written back unchanged.
            if (fps != 0 && (fps < 25 || fps > 240)) fps = 120;
            if (!_fps.Contains(fps))
            {
                _fps.Add(fps);
                // Ascending order with 0 treated as the largest, so 75 lands as 60, 75, 120, 144,
                // 240, 0 and no limit stays last.
                _fps.Sort(delegate(int a, int b)
                {
                    // 0 (sem limite) é o maior de todos.
                    int x = a == 0 ? int.MaxValue : a, y = b == 0 ? int.MaxValue : b;
                    return x.CompareTo(y);
                });
            }
            string[] nomesFps = new string[_fps.Count];
            for (int i = 0; i < nomesFps.Length; i++)
                nomesFps[i] = _fps[i] == 0 ? "Sem limite" : _fps[i] + " FPS";
            _fpsSel.Itens = nomesFps;
            // fps is in the list at this point, so IndexOf cannot return -1.
            _fpsSel.Indice = _fps.IndexOf(fps);

            _vsync.Marcado = ini.LerInt("Video", "VSync", 0) != 0;
            _som.Marcado = ini.LerInt("Sound", "EnableSound", 1) != 0;
            _somNivel.Valor = Faixa(ini.LerInt("Sound", "SoundLevel", 4), 0, 9, 4);
            _musica.Marcado = ini.LerInt("Sound", "EnableMusic", 1) != 0;
            _musicaNivel.Valor = Faixa(ini.LerInt("Sound", "MusicLevel", 4), 0, 9, 4);
            _somNivel.Enabled = _som.Marcado; _musicaNivel.Enabled = _musica.Marcado;

            _idioma.Itens = Idiomas;
            // The code is trimmed and compared ignoring case, so " eng" selects English; an
            // unknown code falls back to index 0.
            string lang = ini.Ler("Language", "LangSelection", "Por") ?? "Por";
            int li = Array.FindIndex(CodIdioma, delegate(string c)
                { return string.Equals(c, lang.Trim(), StringComparison.OrdinalIgnoreCase); });
            _idioma.Indice = li < 0 ? 0 : li;

            _aoJogar.Itens = AoJogar;
            // Only the value 1 selects minimize; any other value selects close.
            _aoJogar.Indice = ini.LerInt("Launcher", "AfterPlay", 0) == 1 ? 1 : 0;
        }

        /// <summary>
        /// Unlike Carregar, a load failure here is not defaulted but goes to the catch, leaving the
        /// dialog open with the user's choices.
        /// </summary>
        void Salvar()
        {
            // Invariant culture keeps numbers free of culture-specific formatting.
            string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
            try
            {
                var ini = IniDocument.Carregar(_configIni);
                // Index 2 writes WindowMode 0; index 1 writes WindowMode 1 with Borderless 1;
                // index 0 writes WindowMode 1 with Borderless 0.
                ini.Gravar("Window", "WindowMode", _modo.Indice == 2 ? "0" : "1");
                ini.Gravar("Window", "Borderless", _modo.Indice == 1 ? "1" : "0");
                ini.Gravar("Window", "Resolution", I(_res.Indice));
                ini.Gravar("Sound", "EnableSound", _som.Marcado ? "1" : "0");
                ini.Gravar("Sound", "SoundLevel", I(_somNivel.Valor));
                ini.Gravar("Sound", "EnableMusic", _musica.Marcado ? "1" : "0");
                ini.Gravar("Sound", "MusicLevel", I(_musicaNivel.Valor));
                // Maps the index back through _fps, so no limit writes 0 and a non-standard value
                // read earlier is written back as is.
                ini.Gravar("Video", "MaxFPS", I(_fps[_fpsSel.Indice]));
                ini.Gravar("Video", "VSync", _vsync.Marcado ? "1" : "0");
                ini.Gravar("Language", "LangSelection", CodIdioma[_idioma.Indice]);
                ini.Gravar("Launcher", "AfterPlay", I(_aoJogar.Indice));
                // Whether or not anything changed, the dialog then closes with OK.
                if (ini.Alterado) { ini.Salvar(_configIni); Log.Info("Opções salvas em " + _configIni); }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Log.Info("Opções: erro ao salvar: " + ex.Message);
                if (_interativo)
                    MessageBox.Show(this, "Não deu para salvar o Config.ini:\n" + ex.Message,
                        "Opções", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// KeyPreview, set in the constructor, lets Escape reach the form even while a child
        /// control has focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close(); e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tema.JanelaWin11(Handle);
        }

        /// <summary>
        /// With no border, a left click in the top 50 units, the header strip, starts a window
        /// drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && e.Y < P(50)) Tema.Arrastar(this);
        }

        /// <summary>
        /// Works in unscaled units under OnPaint's transform: the title sits 8 units above y and a
        /// faint line runs from after the text to x 448.
        /// </summary>
        void Secao(Graphics g, string titulo, float y)
        {
            // The size is not multiplied by S, unlike Rotulo's labels, because the transform
            // already scales it.
            using (Font f = Tema.Fonte(11.5f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(Tema.Ouro))
            {
                g.DrawString(titulo, f, b, 22f, y - 8f);
                float w = g.MeasureString(titulo, f).Width;
                using (Pen p = new Pen(Color.FromArgb(110, Tema.Ouro)))
                    g.DrawLine(p, 22f + w + 6f, y, 448f, y);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tema.Qualidade(g);
            g.ScaleTransform(S, S);
            using (LinearGradientBrush topo = new LinearGradientBrush(
                new RectangleF(0, 0, LW, 52), Color.FromArgb(16, 38, 62), Tema.Painel,
                LinearGradientMode.Vertical))
                g.FillRectangle(topo, 0, 0, LW, 52);
            using (Pen p = new Pen(Color.FromArgb(120, Tema.Ouro)))
                g.DrawLine(p, 0, 52, LW, 52);

            using (GraphicsPath txt = Tema.CaminhoTexto("Opções",
                Tema.Familia(@"Palatino Linotype"), FontStyle.Bold, 24f, new PointF(22, 13)))
                Tema.PintarTextoMetal(g, txt, Tema.CoresOuro, 1.2f);

            Secao(g, "VÍDEO", 68);
            Secao(g, "SOM", 238);
            Secao(g, "IDIOMA E LAUNCHER", 340);
            using (Font f = Tema.Fonte(11.5f))
            using (SolidBrush b = new SolidBrush(Tema.TextoFraco))
                g.DrawString("As mudanças valem na próxima vez que o jogo abrir.", f, b, 22f, LH - 92);

            // The transform is reset so the border is drawn in real pixels, one pixel inside the
            // client edges.
            g.ResetTransform();
            using (Pen p = new Pen(Tema.OuroEscuro, 1f))
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
