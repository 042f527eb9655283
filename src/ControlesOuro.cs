using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JaldeZa
{
    // ================================================================
    //  Controles da janela de opções
    // ================================================================

    // Item atual entre as setas de anterior e próximo.
    internal sealed class SeletorOuro : ControleOuro
    {
        private string[] _itens = new string[0];
        private int _indice;

        public SeletorOuro(float escala) : base(escala) { }

        public string[] Itens { get { return _itens; } set { _itens = value; Invalidate(); } }
        public int Indice { get { return _indice; } set { _indice = value; Invalidate(); } }

        private void Passo(int d)
        {
            Indice = Math.Max(0, Math.Min(_itens.Length - 1, _indice + d));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) Passo(e.X < Width / 2 ? -1 : 1);
        }

        protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) Passo(-1);
            if (e.KeyCode == Keys.Right) Passo(1);
            base.OnKeyDown(e);
        }

        protected override void Pintar(Graphics g)
        {
            RectangleF r = Area;
            using (GraphicsPath cx = Tema.Arredondado(r, 4 * S))
            using (var fundo = new SolidBrush(Color.FromArgb(Hover ? 70 : 40, 0, 0, 0)))
            using (var borda = new Pen(Focused ? Tema.OuroClaro : Tema.OuroEscuro))
            {
                g.FillPath(fundo, cx);
                g.DrawPath(borda, cx);
            }
            float cy = r.Y + r.Height / 2, a = 5 * S;
            using (var seta = new SolidBrush(_indice > 0 ? Tema.Ouro : Tema.OuroEscuro))
                g.FillPolygon(seta, new[] { new PointF(r.X + 10 * S, cy), new PointF(r.X + 10 * S + a, cy - a), new PointF(r.X + 10 * S + a, cy + a) });
            using (var seta = new SolidBrush(_indice < _itens.Length - 1 ? Tema.Ouro : Tema.OuroEscuro))
                g.FillPolygon(seta, new[] { new PointF(r.Right - 10 * S, cy), new PointF(r.Right - 10 * S - a, cy - a), new PointF(r.Right - 10 * S - a, cy + a) });
            using (var br = new SolidBrush(ForeColor))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(_itens[_indice], Font, br, r, sf);
        }
    }

    // Caixa de marcar com o texto ao lado.
    internal sealed class MarcarOuro : ControleOuro
    {
        private bool _marcado;
        public event EventHandler Mudou;

        public MarcarOuro(float escala, string texto) : base(escala) { Text = texto; }

        public bool Marcado
        {
            get { return _marcado; }
            set
            {
                if (_marcado == value) return;
                _marcado = value;
                Invalidate();
                if (Mudou != null) Mudou(this, EventArgs.Empty);
            }
        }

        protected override void OnClick(EventArgs e) { Marcado = !Marcado; base.OnClick(e); }
        // o segundo de dois cliques rápidos chega como duplo clique
        protected override void OnDoubleClick(EventArgs e) { Marcado = !Marcado; base.OnDoubleClick(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space) Marcado = !Marcado;
            base.OnKeyDown(e);
        }

        protected override void Pintar(Graphics g)
        {
            float lado = 18 * S;
            var caixa = new RectangleF(1, (Height - lado) / 2, lado, lado);
            using (GraphicsPath cx = Tema.Arredondado(caixa, 3 * S))
            using (var borda = new Pen(Hover || Focused ? Tema.OuroClaro : Tema.Ouro, 1.2f * S))
            {
                if (_marcado) using (Brush metal = Tema.Metal(caixa, Tema.CoresOuro)) g.FillPath(metal, cx);
                g.DrawPath(borda, cx);
            }
            if (_marcado)
                using (var v = new Pen(Tema.Fundo, 2.2f * S))
                    g.DrawLines(v, new[] { new PointF(caixa.X + 4 * S, caixa.Y + 9 * S),
                        new PointF(caixa.X + 8 * S, caixa.Y + 13 * S), new PointF(caixa.X + 14 * S, caixa.Y + 5 * S) });
            using (var br = new SolidBrush(ForeColor))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center })
                g.DrawString(Text, Font, br, new RectangleF(lado + 8 * S, 0, Width - lado - 8 * S, Height), sf);
        }
    }

    // Nível de 0 a 9, por clique, arrasto ou setas.
    internal sealed class DeslizanteOuro : ControleOuro
    {
        private int _valor;

        public DeslizanteOuro(float escala) : base(escala) { }

        public int Valor { get { return _valor; } set { _valor = value; Invalidate(); } }

        private float Margem { get { return 10 * S; } }

        private void Seguir(int x)
        {
            float pos = (x - Margem) / (Width - 2 * Margem) * 9;
            Valor = Math.Max(0, Math.Min(9, (int)Math.Round(pos)));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) Seguir(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Apertado) Seguir(e.X);
        }

        protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) Valor = Math.Max(0, _valor - 1);
            if (e.KeyCode == Keys.Right) Valor = Math.Min(9, _valor + 1);
            base.OnKeyDown(e);
        }

        protected override void Pintar(Graphics g)
        {
            float cy = Height / 2f, x0 = Margem, largura = Width - 2 * Margem;
            float x = x0 + largura * _valor / 9f;
            int alfa = Enabled ? 255 : 90;
            using (var trilha = new Pen(Color.FromArgb(alfa, Tema.OuroEscuro), 4 * S) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(trilha, x0, cy, x0 + largura, cy);
            using (var cheio = new Pen(Color.FromArgb(alfa, Tema.Ouro), 4 * S) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(cheio, x0, cy, x, cy);
            float r = 7 * S;
            using (var botao = new SolidBrush(Color.FromArgb(alfa, Hover || Focused ? Tema.OuroClaro : Tema.Ouro)))
                g.FillEllipse(botao, x - r, cy - r, 2 * r, 2 * r);
        }
    }

    // Botão dourado; o de destaque é cheio de metal.
    internal sealed class BotaoOuro : ControleOuro
    {
        private readonly bool _destaque;

        public BotaoOuro(float escala, string texto, bool destaque = false) : base(escala)
        {
            Text = texto;
            _destaque = destaque;
            SetStyle(ControlStyles.StandardClick, false);   // o clique sai do botão esquerdo, abaixo
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool clicou = Apertado && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
            base.OnMouseUp(e);
            if (clicou) OnClick(EventArgs.Empty);
        }

        protected override bool IsInputKey(Keys k) { return k == Keys.Enter || k == Keys.Space || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void Pintar(Graphics g)
        {
            RectangleF r = Area;
            using (GraphicsPath cx = Tema.Arredondado(r, 4 * S))
            {
                if (_destaque)
                    using (Brush metal = Tema.Metal(r, Tema.CoresOuro)) g.FillPath(metal, cx);
                else
                    using (var fundo = new SolidBrush(Hover ? Color.FromArgb(22, 66, 104) : Color.FromArgb(5, 11, 20)))
                        g.FillPath(fundo, cx);
                using (var borda = new Pen(Hover || Focused ? Tema.OuroClaro : Tema.Ouro))
                    g.DrawPath(borda, cx);
            }
            using (var br = new SolidBrush(_destaque ? Tema.Fundo : Tema.OuroClaro))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Text, Font, br, new RectangleF(r.X, r.Y + (Apertado ? 1 : 0), r.Width, r.Height), sf);
        }
    }
}
