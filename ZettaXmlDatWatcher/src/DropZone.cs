/*
 * Custom-painted drop target: a dark panel with a dashed inset border and two centered lines of
 * text. While Highlighted is true it switches to a blue background, a white border and a "release"
 * prompt, and it repaints only when that flag actually changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZettaXmlDatWatcher
{
    /// <summary>
    /// Zone de depot explicite : s'illumine quand un fichier survole la fenetre.
    /// Double buffering pour eviter le scintillement / invalidate() en boucle.
    /// </summary>
    class DropZone : Control
    {
        private bool _highlighted;

        public DropZone()
        {
            // OptimizedDoubleBuffer with AllPaintingInWmPaint and UserPaint makes OnPaint draw the
            // whole surface off-screen in one pass; ResizeRedraw repaints on resize so the border
            // and centered text follow the new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            BackColor = Color.FromArgb(40, 44, 52);
        }

        public bool Highlighted
        {
            get { return _highlighted; }
            set
            {
                // Drag-over events set the same value many times per second, so returning early
                // avoids an Invalidate and full repaint for each one.
                if (_highlighted == value)
                {
                    return;
                }
                _highlighted = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(_highlighted ? Color.FromArgb(0, 70, 125) : BackColor);

            // Insets 8 pixels per side; DrawRectangle covers width+1 pixels, so with Width 100 the
            // border spans x 8 to 91, leaving 8 pixels before the last column at 99.
            Rectangle rect = new Rectangle(8, 8, Width - 17, Height - 17);
            using (Pen pen = new Pen(_highlighted ? Color.White : Color.FromArgb(110, 150, 190), 1.5f))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                g.DrawRectangle(pen, rect);
            }

            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Font title = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (Font hint = new Font("Segoe UI", 8.5f))
            using (SolidBrush titleBrush = new SolidBrush(Color.White))
            using (SolidBrush hintBrush = new SolidBrush(Color.FromArgb(190, 200, 210)))
            {
                var titleRect = new RectangleF(rect.X, rect.Y + 4, rect.Width, rect.Height / 2f);
                // The hint box starts 2 pixels above the midline while the title box starts 4
                // pixels below the top, keeping the two centered lines close together.
                var hintRect = new RectangleF(rect.X, rect.Y + rect.Height / 2f - 2, rect.Width, rect.Height / 2f);
                g.DrawString(_highlighted ? "Relachez pour traiter" : "Glissez-deposez ici vos fichiers audio (ou cliquez)",
                             title, titleBrush, titleRect, sf);
                g.DrawString("Le XML compagnon est cree a cote du fichier d'origine  -  WAV, MP3, FLAC...", hint, hintBrush, hintRect, sf);
            }
        }
    }
}
