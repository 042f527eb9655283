/*
 * Base class for the launcher's owner-drawn controls. It sets the styles so that all painting
 * happens in OnPaint with double buffering, and tracks hover, pressed, focus and enabled state
 * through the mouse and focus events, invalidating on each change. Subclasses only implement
 * Pintar, which runs after the background is cleared and Tema.Qualidade has been applied.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JaldeZa
{
    // ================================================================
    //  Base dos controles pintados pelo launcher
    // ================================================================
    internal abstract class ControleOuro : Control
    {
        /// <summary>
        /// The scale factor given to the constructor, also used for the font size, e.g. 12.5 at
        /// scale 1 and 25 at scale 2.
        /// </summary>
        protected readonly float S;
        protected bool Hover, Apertado;

        protected ControleOuro(float escala)
        {
            S = escala;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Tema.Painel;
            ForeColor = Tema.Texto;
            Font = Tema.Fonte(12.5f * escala, FontStyle.Regular, "Segoe UI");
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears Apertado, so dragging out with the button down does not leave the
        /// pressed look behind.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Apertado = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets Apertado and takes focus; other buttons are still passed to
        /// the base class.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Apertado = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Apertado = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Tema.Qualidade(g);
            Pintar(g);
        }

        protected abstract void Pintar(Graphics g);

        /// <summary>
        /// Inset by half a pixel with width and height minus 1.5, so a one-pixel outline drawn
        /// around it stays inside the control.
        /// </summary>
        protected RectangleF Area { get { return new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f); } }
    }
}
