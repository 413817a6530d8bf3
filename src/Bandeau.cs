/*
 * Shows a floating session banner that slides down from the top of the primary screen's working
 * area, repaints its text strip every second, and turns clicks on its three zones into the
 * Discussion, EnvoyerFichier and Terminer events. The owner sets Tech, Debut and Confidentialite,
 * then calls Maj to repaint, or Afficher to replace the session line with a message for 7 s. When
 * the effacer timer fires, it clears both the message and DernierFichier. The entree tween sets
 * the vertical position through AnimationsPropres until it finishes, unless the user has dragged
 * the banner. DessinerFond paints the gradient background and Dessiner paints the pulsing dot and
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>
    /// Le bandeau flottant de session : un point qui ondule toutes les 1,6 s, le technicien et le
    /// chrono, puis les boutons Discussion, Envoyer un fichier et Terminer.
    ///
    /// Il descend du haut de l’écran en 360 ms. Il s’affiche sans prendre l’activation : l’agent ne
    /// reprend pas le clavier des mains.
    /// </summary>
    internal class Bandeau : FenetreK
    {
        /// <summary>
        /// While this is non-null, Dessiner shows it in place of the session line and skips the
        /// badge and the separator.
        /// </summary>
        string message;
        /// <summary>
        /// When true, a MASQUÉ badge is drawn after the chrono, but only if the text ends before x
        /// = 300.
        /// </summary>
        public bool Confidentialite;
        /// <summary>
        /// L’entrée vers la fenêtre de discussion.
        /// </summary>
        public event Action Discussion;
        public event Action EnvoyerFichier;
        public event Action Terminer;
        /// <summary>
        /// Dessiner shortens names longer than 22 characters.
        /// </summary>
        public string Tech = "";
        /// <summary>
        /// The chrono is recomputed as DateTime.Now - Debut on every paint, so changing this resets
        /// the displayed time.
        /// </summary>
        public DateTime Debut = DateTime.Now;
        /// <summary>
        /// Emplacement du dernier fichier reçu, pour que le clic dessus ouvre le dossier.
        /// </summary>
        public string DernierFichier;
        readonly Zone btChat, btFichier, btFin;
        /// <summary>
        /// This acts as a one-shot timer because its Tick handler stops it.
        /// </summary>
        readonly Timer effacer = new Timer { Interval = 7000 };
        readonly Timer seconde = new Timer { Interval = 1000 };
        readonly Tween entree = new Tween();
        /// <summary>
        /// The resting Top is computed in OnHandleCreated, so it is known before OnShown starts the
        /// descent.
        /// </summary>
        int yFinal;
        /// <summary>
        /// Set by the first background drag, after which AnimationsPropres no longer writes Top.
        /// </summary>
        bool deplace;

        public Bandeau() : base(640, 50)
        {
            Popup = true;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Nuit;
            // Coordinates are logical. The chat zone starts at 394, right of the separator drawn
            // at 386 and of the 390 limit used by ClicFond.
            btChat = new Zone("Discussion", "discussion", GenreZone.Fantome) { R = new RectangleF(394, 9, 114, 32) };
            btFichier = new Zone(null, "envoyer", GenreZone.Icone) { R = new RectangleF(512, 9, 32, 32), Info = "Envoyer un fichier au technicien" };
            btFin = new Zone("Terminer", "arret", GenreZone.Danger) { R = new RectangleF(550, 9, 82, 32) };
            zones.AddRange(new[] { btChat, btFichier, btFin });
            btChat.Clic = () => { Discussion?.Invoke(); };
            btFichier.Clic = () => { EnvoyerFichier?.Invoke(); };
            btFin.Clic = () => { Terminer?.Invoke(); };
            // Clearing DernierFichier along with the message makes background clicks drag the
            // banner again.
            effacer.Tick += (s, e) => { message = null; DernierFichier = null; effacer.Stop(); Invalidate(); };
            // Only the strip from x = 44 to 394, which holds the chrono, is repainted, so the dot
            // and the buttons are left alone.
            seconde.Tick += (s, e) => Invalidate(Rectangle.Round(Ech(new RectangleF(44, 0, 350, 50))));
        }

        protected override CreateParams CreateParams
        {
            // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080; return cp; }
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Natif.ExclureDeLaCapture(Handle);
            var tr = Screen.PrimaryScreen.WorkingArea;
            // The start position is S(60) above the resting Top. With a working area at X = 0,
            // 1920 wide, and a Width of 640, the banner's X is (1920 - 640) / 2 = 640.
            yFinal = tr.Y + S(8);
            Location = new Point(tr.X + (tr.Width - Width) / 2, yFinal - S(60));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The tween is reset to 0 and then run to 1 over 360 ms. Each frame, AnimationsPropres
            // converts its value into Top.
            entree.Fixer(0);
            entree.Aller(1, 360);
            seconde.Start();
            Animer();
        }

        protected override bool AnimationsPropres()
        {
            // Returning false reports that there is nothing left to animate, once the tween is
            // done and the banner is at rest.
            if (!entree.EnCours && Top == yFinal) return false;
            // At V = 0 the banner is S(60) above yFinal, at V = 0.5 it is halfway down, and at V =
            // 1 it sits exactly at yFinal.
            int y = (int)Math.Round(yFinal - S(60) * (1 - entree.V));
            // Une fois le bandeau déplacé à la main, la descente ne le replace plus.
            if (Top != y && !deplace) Top = y;
            return entree.EnCours;
        }

        protected override void ClicFond(MouseEventArgs e)
        {
            // A click on the message side (x < S(390)) opens the folder only while a received file
            // is shown. Every other background click starts a native move and marks the banner as
            // dragged.
            if (DernierFichier != null && e.X < S(390)) OuvrirDossier();
            else { deplace = true; Natif.Deplacer(Handle); }
        }

        public void Afficher(string m)
        {
            // Stopping before starting restarts the countdown, so each new message gets the full 7
            // s.
            message = m; effacer.Stop(); effacer.Start(); Invalidate();
        }

        public void Maj()
        {
            Invalidate();
        }

        /// <summary>
        /// Ouvre l'explorateur sur le dossier du dernier fichier. Pas d'erreur si le fichier a
        /// disparu entre-temps — l'explorateur s'ouvre, c'est tout ce que l'on peut promettre.
        /// </summary>
        void OuvrirDossier()
        {
            // The path is wrapped in quotes after /select, so paths with spaces stay a single
            // argument. Any failure to start the process is swallowed.
            try { Process.Start("explorer.exe", "/select,\"" + DernierFichier + "\""); }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both timers are stopped before the base close runs, so neither one ticks on a
            // closing form.
            effacer.Stop(); seconde.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { effacer.Dispose(); seconde.Dispose(); }
            base.Dispose(disposing);
        }

        // ---------- dessin ----------

        protected override void DessinerFond(Graphics g, float l, float h)
        {
            // A vertical gradient runs from Ardoise at the top to Nuit at the bottom, filled one
            // unit beyond every edge.
            using (var b = new LinearGradientBrush(new RectangleF(0, -1, l, h + 2), Theme.Ardoise, Theme.Nuit, 90))
                g.FillRectangle(b, -1, -1, l + 2, h + 2);
            Theme.Halo(g, new PointF(24, 25), 70, Theme.Signal, 0.08);
            // A 2-unit line along the bottom fades from 70 % Signal to transparent over the left
            // 60 % of the width.
            using (var b = new LinearGradientBrush(new RectangleF(0, h - 2, l * 0.6f, 2),
                Theme.Alpha(Theme.Signal, 0.7), Color.FromArgb(0, Theme.Signal), 0f))
                g.FillRectangle(b, 0, h - 2, l * 0.6f, 2);
            if (Region != null) Theme.Contour(g, new RectangleF(0.5f, 0.5f, l - 1, h - 1), 10, Theme.Relief, 1);
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            var c = new PointF(25, 25);
            // Deux ondulations sur une période de 1,6 s, décalées d’une demi-période.
            for (int i = 0; i < 2; i++)
            {
                // The phase is Anim.Secondes / 1.6 + i × 0.5, modulo 1. At 2.0 s, ring 0 is at
                // 0.25 and ring 1 at 0.75. With reduced animations both rings stay frozen at 0.4.
                double t = Theme.AnimationsReduites ? 0.4 : ((Anim.Secondes / 1.6) + i * 0.5) % 1.0;
                float r = (float)(5 + 13 * Anim.Doux(t));
                // Opacity falls as 0.6 × (1 - t), so each ring fades out as it grows.
                using (var p = new Pen(Theme.Alpha(Theme.Signal, 0.6 * (1 - t)), 1.6f))
                    g.DrawEllipse(p, c.X - r, c.Y - r, r * 2, r * 2);
            }
            Theme.Disque(g, c, 4.5f, Theme.Signal);

            // This is a running horizontal cursor: each drawn segment moves it right by its
            // measured width plus any spacing.
            float x = 46;
            if (message != null)
            {
                Theme.Icone(g, DernierFichier != null ? "dossier" : "point", new RectangleF(x, 16, 18, 18), Theme.Signal, 1.6f);
                Theme.Texte1(g, message, Theme.Corps(13), Theme.Texte, new RectangleF(x + 26, 6, 314, 38), StringAlignment.Near, StringAlignment.Center);
                return;
            }
            else
            {
                var cp = Theme.Corps(13); var cb = Theme.Corps(13, true);
                // MeasureTrailingSpaces makes the trailing space of the prefix count in its width,
                // so the technician's name does not touch it.
                var sf = new StringFormat(StringFormat.GenericTypographic)
                { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
                float yTexte = 16;
                using (var b = new SolidBrush(Theme.Texte2))
                {
                    string tx = "Session en cours avec ";
                    g.DrawString(tx, cp, b, x, yTexte, sf); x += g.MeasureString(tx, cp, 1000, sf).Width;
                    using (var t = new SolidBrush(Theme.Texte))
                    {
                        // A 30-character name becomes its first 21 characters plus an ellipsis, 22
                        // characters in all.
                        string tech = Tech.Length > 22 ? Tech.Substring(0, 21) + "…" : Tech;
                        g.DrawString(tech, cb, t, x, yTexte, sf); x += g.MeasureString(tech, cb, 1000, sf).Width + 10;
                    }
                }
                using (var b = new SolidBrush(Theme.Texte3)) g.DrawString("·", cp, b, x, yTexte, sf);
                x += 12;
                var ecoule = DateTime.Now - Debut;
                // Hours come from TotalHours, unpadded and able to exceed 24. 3725 s gives
                // 1:02:05, while 125 s gives 02:05.
                string chrono = ecoule.TotalHours >= 1
                    ? (int)ecoule.TotalHours + ":" + ecoule.Minutes.ToString("00") + ":" + ecoule.Seconds.ToString("00")
                    : ecoule.Minutes.ToString("00") + ":" + ecoule.Seconds.ToString("00");
                using (var b = new SolidBrush(Theme.Signal))
                    g.DrawString(chrono, Theme.Mono(13), b, x, yTexte + 0.5f, sf);
                x += g.MeasureString(chrono, Theme.Mono(13), 1000, sf).Width + 10;
                sf.Dispose();
            }

            // The x < 300 test keeps the 82-wide badge left of the separator at 386.
            if (Confidentialite && x < 300)
            {
                var badge = new RectangleF(x, 14, 82, 22);
                Theme.Remplir(g, badge, 11, Theme.Alpha(Theme.Ambre, 0.14));
                Theme.Contour(g, badge, 11, Theme.Alpha(Theme.Ambre, 0.4), 1);
                Theme.Icone(g, "oeil-barre", new RectangleF(badge.X + 7, badge.Y + 4, 14, 14), Theme.Ambre, 1.5f);
                Theme.Espace(g, "MASQUÉ", Theme.Corps(9.5f, true), Theme.Ambre, badge.X + 25, badge.Y + 4.5f, 1.2f);
            }
            using (var p = new Pen(Theme.Filet)) g.DrawLine(p, 386, 12, 386, 38);
        }

        protected override IEnumerable<RectangleF> ZonesContinues()
        {
            // This rectangle covers the pulsing rings drawn around the centre (25, 25).
            yield return new RectangleF(4, 4, 42, 42);
        }
    }
}
