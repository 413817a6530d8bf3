/*
 * Paints a window in logical units scaled by k: a background cached in a bitmap, then subclass
 * content, then each Zone, then a top layer. Mouse and keyboard input resolve to zones, drive
 * their Survol and Appui tweens and call Clic on a completed click or on Enter/Space. A 16 ms
 * timer repaints while any tween or subclass animation runs, and a delay timer shows a zone's Info
 * in an owner-drawn tooltip. Subclasses place zones in Placer, which reruns whenever the scale
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>
    /// Picks the branch in Zone.Dessiner; Normal, Fantome and Icone share the default branch, and
    /// Icone only changes the radius and the icon size.
    /// </summary>
    internal enum GenreZone
    {
        Principal,   // action principale (brique orange)
        Normal,
        Secondaire,  // bouton neutre sur fond de relief
        Danger,      // action dangereuse, en rouge
        Icone,       // petit bouton à icône
        Fantome,     // zone nue : rien au repos, teinte au survol
    }

    // Une zone cliquable et animée : survol, appui, éclat, bulle, focus.
    internal class Zone
    {
        /// <summary>
        /// Logical rectangle before scaling; hit testing compares it with a point already divided
        /// by k.
        /// </summary>
        public RectangleF R;
        public string Texte;
        public string Icone;
        public string Info;   // bulle d'explication, apparaît après un temps de survol
        public GenreZone Genre;
        /// <summary>
        /// Hidden or inactive zones are skipped by hit testing, keyboard focus and Declencher;
        /// inactive ones still draw, greyed.
        /// </summary>
        public bool Visible = true;
        public bool Actif = true;
        public bool Focus;
        public bool FocusVisible;   // anneau de focus : navigation clavier seulement
        public Action Clic;
        public Color? Teinte;       // couleur de l'éclat

        /// <summary>
        /// Survol and Appui run between 0 and 1; Eclat weights how far Teinte replaces the usual
        /// colour.
        /// </summary>
        public readonly Tween Survol = new Tween();
        public readonly Tween Appui = new Tween();
        public readonly Tween Eclat = new Tween();

        public Zone(string texte, string icone, GenreZone genre)
        {
            Texte = texte;
            Icone = icone;
            Genre = genre;
        }

        public bool Anime { get { return Survol.EnCours || Appui.EnCours || Eclat.EnCours; } }

        // Coordonnées logiques ; le Graphics porte déjà l'échelle.
        public void Dessiner(Graphics g)
        {
            if (!Visible) return;

            // Inactive zones read as never hovered, so they get no glow or hover tint.
            double chaud = Actif ? Survol.V : 0;
            double enfonce = Appui.V;
            RectangleF r = R;
            // Pressing shrinks the rectangle by up to 0.8 logical units per side; at Appui 0.5
            // each edge moves in 0.4.
            if (enfonce > 0.01)
            {
                float r2 = (float)(enfonce * 0.8);
                r.Inflate(-r2, -r2);
            }
            float rayon = Genre == GenreZone.Icone ? 8 : 10;
            Color encre = Theme.Texte, encre2 = Theme.Texte2;

            switch (Genre)
            {
                case GenreZone.Principal:
                    // Brique orange plus vivante que le reste, pour qu'on voie tout de suite
                    // sur quoi cliquer ; elle s'éclaircit quand on la survole.
                    Color c1 = Theme.Melange(Theme.Rvb(0xFF7A3D), Theme.Rvb(0xFF8C55), chaud);
                    Color c2 = Theme.Melange(Theme.Orange, Theme.Rvb(0xFF7A3D), chaud);
                    // Enfoncée, elle tire vers l'orange sombre.
                    if (enfonce > 0.01) { c1 = Theme.Melange(c1, Theme.Orange2, enfonce); c2 = Theme.Melange(c2, Theme.Orange2, enfonce); }
                    // The flash is blended in after hover and press, so at Eclat 1 both gradient
                    // ends become Teinte.
                    if (Teinte != null) { c1 = Theme.Melange(c1, Teinte.Value, Eclat.V); c2 = Theme.Melange(c2, Teinte.Value, Eclat.V); }
                    if (!Actif) { c1 = c2 = Theme.Relief; }
                    if (Actif && chaud > 0.01)
                    {
                        // Hover glow is a 4-unit stroke 3 units outside the button, alpha 0.22 at
                        // full hover, taking Teinte only once Eclat passes 0.5.
                        using (var lueur = Theme.Arrondi(RectangleF.Inflate(r, 3, 3), rayon + 3))
                        using (var pinceau = new Pen(Theme.Alpha(Teinte != null && Eclat.V > 0.5 ? Teinte.Value : Theme.Orange, 0.22 * chaud), 4))
                            g.DrawPath(pinceau, lueur);
                    }
                    // The gradient box reaches 1 unit above and below r, so the path's top and
                    // bottom rows fall inside its colour range.
                    using (var trajet = Theme.Arrondi(r, rayon))
                    using (var brosse = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), c1, c2, 90))
                        g.FillPath(brosse, trajet);
                    // A one-unit top highlight, inset by the radius to stay on the straight edge;
                    // its alpha is 0 when inactive.
                    using (var reflet = new Pen(Color.FromArgb(Actif ? 70 : 0, 255, 255, 255), 1))
                        g.DrawLine(reflet, r.X + rayon, r.Y + 0.7f, r.Right - rayon, r.Y + 0.7f);
                    encre = Actif ? Theme.Encre : Theme.Texte3;
                    encre2 = encre;
                    break;

                case GenreZone.Secondaire:
                    // Fill goes from 70% to full Relief with hover, and the outline alpha from 26
                    // to 56.
                    Theme.Remplir(g, r, rayon, Theme.Melange(Theme.Alpha(Theme.Relief, 0.7), Theme.Alpha(Theme.Relief, 1.0), chaud));
                    Theme.Contour(g, r, rayon, Color.FromArgb((int)(26 + 30 * chaud), 255, 255, 255), 1f);
                    encre = Theme.Texte;
                    encre2 = Theme.Melange(Theme.Texte2, Theme.Texte, chaud);
                    break;

                case GenreZone.Danger:
                    // Fill alpha goes from 0.14 to 0.28 and outline alpha from 0.35 to 0.60 as
                    // hover reaches 1.
                    Theme.Remplir(g, r, rayon, Theme.Alpha(Theme.Rouge, 0.14 + 0.14 * chaud));
                    Theme.Contour(g, r, rayon, Theme.Alpha(Theme.Rouge, 0.35 + 0.25 * chaud), 1f);
                    encre = Theme.Melange(Theme.Rvb(0xFF8A9A), Color.White, chaud * 0.5);
                    encre2 = encre;
                    break;

                default:
                    // Normal and Icone zones are bare at rest and only gain a fill and an outline
                    // once hover passes 0.01.
                    if (chaud > 0.01)
                    {
                        Theme.Remplir(g, r, rayon, Theme.Alpha(Theme.Relief, 0.95 * chaud));
                        Theme.Contour(g, r, rayon, Color.FromArgb((int)(22 * chaud), 255, 255, 255), 1f);
                    }
                    encre2 = Theme.Melange(Theme.Texte2, Theme.Texte, chaud);
                    encre = Theme.Melange(Theme.Texte2, Theme.Texte, chaud);
                    if (Teinte != null && Eclat.V > 0.01) { encre2 = Theme.Melange(encre2, Teinte.Value, Eclat.V); encre = encre2; }
                    break;
            }
            // Principal has already chosen its disabled ink, so only the other kinds are forced to
            // Texte3 here.
            if (!Actif && Genre != GenreZone.Principal) { encre = Theme.Texte3; encre2 = Theme.Texte3; }

            // The ring sits 2.5 units outside the button and shows only after Tab has been used in
            // the window.
            if (Focus && FocusVisible)
            {
                using (var cadre = Theme.Arrondi(RectangleF.Inflate(r, 2.5f, 2.5f), rayon + 2.5f))
                using (var pinceau = new Pen(Theme.Alpha(Theme.Orange, 0.9), 1.6f))
                    g.DrawPath(pinceau, cadre);
            }

            Font police = Theme.Corps(Genre == GenreZone.Principal ? 14 : 13, true);
            // Icon zones size the glyph from their height, capped at 20: a 32-unit button gives
            // 16.64; the other kinds use 17.
            float taille = Genre == GenreZone.Icone ? Math.Min(20, r.Height * 0.52f) : 17;
            // Without text the icon is centred on its own; with neither, only the background is
            // drawn.
            if (string.IsNullOrEmpty(Texte))
            {
                if (Icone != null)
                    Theme.Icone(g, Icone, new RectangleF(r.X + (r.Width - taille) / 2, r.Y + (r.Height - taille) / 2, taille, taille), encre2);
                return;
            }
            SizeF mesure = g.MeasureString(Texte, police, 1000, StringFormat.GenericTypographic);
            // Icon, 8-unit gap and text are centred as one group: text 60 wide plus an icon of 17
            // gives 85, so in a 120-wide zone x starts 17.5 in.
            float largeur = mesure.Width + (Icone != null ? taille + 8 : 0);
            float x = r.X + (r.Width - largeur) / 2;
            if (Icone != null)
            {
                Theme.Icone(g, Icone, new RectangleF(x, r.Y + (r.Height - taille) / 2, taille, taille), encre2);
                x += taille + 8;
            }
            using (var brosse = new SolidBrush(encre))
                g.DrawString(Texte, police, brosse, x, r.Y + (r.Height - mesure.Height) / 2 - 0.5f, StringFormat.GenericTypographic);
        }
    }

    // Rendu sombre des menus.
    internal class RenduMenuNuit : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Colours come from the nested table; with RoundedEdges off the corners stay square.
        /// </summary>
        public RenduMenuNuit() : base(new Couleurs()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Theme.Texte : Theme.Texte2;
            base.OnRenderItemText(e);
        }

        private class Couleurs : ProfessionalColorTable
        {
            /// <summary>
            /// Background, image margin and light separator use Nuit for one flat surface; borders,
            /// selection and dark separator use Relief.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return Theme.Nuit; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Nuit; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Nuit; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Nuit; } }
            public override Color MenuBorder { get { return Theme.Relief; } }
            public override Color MenuItemBorder { get { return Theme.Relief; } }
            public override Color MenuItemSelected { get { return Theme.Relief; } }
            public override Color SeparatorDark { get { return Theme.Relief; } }
            public override Color SeparatorLight { get { return Theme.Nuit; } }
        }
    }

    // Base commune des fenêtres : fond dessiné, zones animées, bulles
    // et mise à l'échelle selon la densité de l'écran.
    internal class FenetreK : Form
    {
        /// <summary>
        /// Pixels per logical unit, from Natif.Echelle; S, R and Ech convert with it.
        /// </summary>
        protected float k = 1f;                       // mise à l'échelle DPI
        protected SizeF tailleLogique;
        /// <summary>
        /// List order is paint order, and hit testing walks it backwards, so the zone painted last
        /// wins.
        /// </summary>
        protected readonly List<Zone> zones = new List<Zone>();
        protected bool Popup;                         // fenêtre surgissante
        protected Color Accent = Theme.Orange;

        /// <summary>
        /// About 60 ticks a second; Tick stops it when idle, hidden or minimised.
        /// </summary>
        private readonly Timer anim = new Timer { Interval = 16 };
        private readonly Timer delaiBulle = new Timer { Interval = 550 };
        private readonly ToolTip bulle = new ToolTip { OwnerDraw = true, UseAnimation = false, UseFading = false };
        private string texteBulle = "";
        private Font policeBulle;
        /// <summary>
        /// Pixel-sized background cache, rebuilt in OnPaint when it is null or has the wrong size,
        /// and dropped on rescale.
        /// </summary>
        private Bitmap fond;
        private Zone survolee, appuyee;
        /// <summary>
        /// dernierTour asks Tick for one more repaint after animations end; clavier turns on focus
        /// rings once Tab is pressed and is never cleared here.
        /// </summary>
        private bool dernierTour, clavier;

        public FenetreK(int largeur, int hauteur)
        {
            tailleLogique = new SizeF(largeur, hauteur);
            // Scaling is done by hand through k, so WinForms must not rescale the form itself.
            AutoScaleMode = AutoScaleMode.None;
            // With AllPaintingInWmPaint and the empty OnPaintBackground, OnPaint alone fills every
            // pixel.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Encre;
            ForeColor = Theme.Texte;
            KeyPreview = true;
            if (Theme.IconeAppli != null) Icon = Theme.IconeAppli;

            anim.Tick += Tick;
            delaiBulle.Tick += (s, e) =>
            {
                delaiBulle.Stop();
                if (survolee == null || string.IsNullOrEmpty(survolee.Info) || !IsHandleCreated) return;
                Rectangle r = Rectangle.Round(Ech(survolee.R));
                texteBulle = survolee.Info;
                // The tip opens S(40) left of the zone's centre and S(6) below it, and stays for
                // 2500 ms.
                bulle.Show(texteBulle, this, r.X + r.Width / 2 - S(40), r.Bottom + S(6), 2500);
            };
            bulle.Popup += (s, e) =>
            {
                Size mesure = TextRenderer.MeasureText(texteBulle ?? "", PoliceBulle());
                // Pads the measured text from texteBulle by S(20) across and S(10) down; Draw then
                // centres the text in those bounds.
                e.ToolTipSize = new Size(mesure.Width + S(20), mesure.Height + S(10));
            };
            bulle.Draw += (s, e) =>
            {
                using (var fondB = new SolidBrush(Theme.Relief)) e.Graphics.FillRectangle(fondB, e.Bounds);
                using (var p = new Pen(Theme.Marine)) e.Graphics.DrawRectangle(p, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, PoliceBulle(), e.Bounds, Theme.Texte,
                                      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }

        private Font PoliceBulle()
        {
            // Rebuilt whenever k moves the wanted size by more than 0.1; at k 1.5 the font is
            // 18.75.
            if (policeBulle == null || Math.Abs(policeBulle.Size - 12.5f * k) > 0.1f)
                policeBulle = Theme.CorpsControle(12.5f * k);
            return policeBulle;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Sans Mica, la fenêtre surgissante est arrondie à la main.
            bool mica = Natif.HabillerFenetre(Handle, Popup, Theme.Mica);
            // Natif.Echelle reads the scale from the handle, so this is the earliest point where k
            // can be right.
            AppliquerEchelle();
            if (Popup && !mica) ArrondirRegion();
        }

        private void ArrondirRegion()
        {
            using (var c = Theme.Arrondi(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), S(10)))
                Region = new Region(c);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // WM_DPICHANGED : écran déplacé sur une autre densité, on redimensionne tout à l'échelle.
            if (m.Msg == 0x02E0) AppliquerEchelle();
        }

        private void AppliquerEchelle()
        {
            // Order matters: k first, then the pixel size from it, then the stale cache is dropped
            // and the subclass lays out again.
            k = Natif.Echelle(Handle);
            ClientSize = new Size(S(tailleLogique.Width), S(tailleLogique.Height));
            if (fond != null) { fond.Dispose(); fond = null; }
            Placer();
            // Only a region that is already set is rebuilt, so the rounded corners follow the new
            // client size.
            if (Popup && Region != null) ArrondirRegion();
            Invalidate(true);
        }

        /// <summary>
        /// Math.Round rounds halves to even: with k 1.25, S(10) is 12.5 and gives 12, while S(14)
        /// is 17.5 and gives 18.
        /// </summary>
        protected int S(float v) { return (int)Math.Round(v * k); }
        protected Rectangle R(float x, float y, float w, float h) { return new Rectangle(S(x), S(y), S(w), S(h)); }
        protected RectangleF Ech(RectangleF r) { return new RectangleF(r.X * k, r.Y * k, r.Width * k, r.Height * k); }

        /// <summary>
        /// Subclasses set zone rectangles here in logical units; it runs on each scale change and
        /// in Apercu.
        /// </summary>
        protected virtual void Placer() { }

        // Contenu propre à la fenêtre, dessiné sous les zones.
        protected virtual void Dessiner(Graphics g, float l, float h) { }

        /// <summary>
        /// Its output is cached until the size or the scale changes, so it cannot animate.
        /// </summary>
        protected virtual void DessinerFond(Graphics g, float l, float h)
        {
            Theme.DessinerFond(g, l, h, Accent);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Le fond est mémorisé dans une image, redessinée seulement
            // si la fenêtre change de taille ou d'échelle.
            if (fond == null || fond.Width != ClientSize.Width || fond.Height != ClientSize.Height)
            {
                if (fond != null) fond.Dispose();
                // Max(1, …) keeps a zero client size from reaching the Bitmap constructor.
                fond = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height),
                                  System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics tampon = Graphics.FromImage(fond))
                {
                    // The cache gets the same k transform, with the logical size obtained by
                    // dividing the pixel size by k.
                    Theme.Preparer(tampon, k);
                    DessinerFond(tampon, ClientSize.Width / k, ClientSize.Height / k);
                }
            }
            // SourceCopy writes the cached pixels outright rather than blending them; blending is
            // restored for everything drawn after.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImageUnscaled(fond, 0, 0);
            g.CompositingMode = CompositingMode.SourceOver;
            Theme.Preparer(g, k);
            Rendre(g);
        }

        private void Rendre(Graphics g)
        {
            // Uses tailleLogique, not the client size, so subclasses always draw on the fixed
            // logical canvas.
            float l = tailleLogique.Width, h = tailleLogique.Height;
            Dessiner(g, l, h);
            foreach (Zone z in zones)
            {
                // Each zone learns just before drawing whether keyboard navigation is active.
                z.FocusVisible = clavier;
                z.Dessiner(g);
            }
            DessinerDessus(g, l, h);
        }

        protected virtual void DessinerDessus(Graphics g, float l, float h) { }

        // Image fixe de l'état courant à l'échelle voulue.
        public Bitmap Apercu(float echelle)
        {
            // Sets k and reruns Placer, so the image can be made at any scale, whatever the
            // screen; both are put back afterwards for the window on screen.
            float kEcran = k;
            k = echelle;
            Placer();
            // The 24-bit image has no alpha, and the background is painted straight onto it
            // without the cache.
            Bitmap img = new Bitmap(S(tailleLogique.Width), S(tailleLogique.Height),
                                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(img))
            {
                Theme.Preparer(g, k);
                DessinerFond(g, tailleLogique.Width, tailleLogique.Height);
                Rendre(g);
                ApercuControles(g);
            }
            k = kEcran;
            Placer();
            return img;
        }

        protected virtual void ApercuControles(Graphics g) { }

        protected void Animer()
        {
            if (!anim.Enabled && IsHandleCreated) anim.Start();
        }

        protected virtual bool AnimationsPropres() { return false; }

        private void Tick(object s, EventArgs e)
        {
            // A hidden or minimised window stops the timer; OnVisibleChanged and OnResize start it
            // again.
            if (!Visible || WindowState == FormWindowState.Minimized) { anim.Stop(); return; }
            bool encore = AnimationsPropres();
            // Any running tween or subclass animation forces a full repaint, and dernierTour buys
            // exactly one more, because the tick on which tweens finish may have painted before
            // their final value.
            foreach (Zone z in zones)
                if (z.Anime) encore = true;
            // Dernier tour après l'arrêt, pour que la forme finale s'imprime bien.
            if (encore || dernierTour) { Invalidate(); dernierTour = encore; }
            else if (Theme.AnimationsReduites)
            {
                // With reduced animations, continuous effects are skipped and the timer just
                // stops.
                anim.Stop();
            }
            else
            {
                // Otherwise only the ZonesContinues rectangles are repainted, grown by 2 pixels
                // for antialiased edges; with none, the timer stops.
                bool vu = false;
                foreach (RectangleF r in ZonesContinues())
                {
                    RectangleF re = Ech(r);
                    re.Inflate(2, 2);
                    Invalidate(Rectangle.Round(re));
                    vu = true;
                }
                if (!vu) anim.Stop();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Animer();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized) Animer();
        }

        private Zone ZoneA(Point p)
        {
            PointF q = new PointF(p.X / k, p.Y / k);
            for (int i = zones.Count - 1; i >= 0; i--)
            {
                Zone z = zones[i];
                if (z.Visible && z.Actif && z.R.Contains(q)) return z;
            }
            return null;
        }

        private void Survoler(Zone z)
        {
            // Moving within the same zone changes nothing, so the tooltip and cursor are not reset
            // on every pixel.
            if (z == survolee) return;
            // Hover fades out over 180 ms and in over 120 ms; the tooltip delay restarts only for
            // a new zone that has Info.
            if (survolee != null) survolee.Survol.Aller(0, 180);
            survolee = z;
            if (z != null) z.Survol.Aller(1, 120);
            Cursor = z != null ? Cursors.Hand : Cursors.Default;
            bulle.Hide(this);
            delaiBulle.Stop();
            if (z != null && !string.IsNullOrEmpty(z.Info)) delaiBulle.Start();
            Animer();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Survoler(ZoneA(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Survoler(null);
            // Leaving the window during a press cancels it, so a later release cannot click.
            if (appuyee != null) { appuyee.Appui.Aller(0, 160); appuyee = null; }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Zone z = ZoneA(e.Location);
            // A press on empty space goes to ClicFond and leaves no zone pressed.
            if (z == null) { ClicFond(e); return; }
            appuyee = z;
            z.Appui.Aller(1, 70);
            bulle.Hide(this);
            delaiBulle.Stop();
            Animer();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (appuyee == null) return;
            Zone z = appuyee;
            // Cleared before Clic runs, so the press ends even if the handler throws.
            appuyee = null;
            z.Appui.Aller(0, 180);
            Animer();
            // Clicks only when the button is released over the zone that was pressed; dragging off
            // cancels.
            if (ZoneA(e.Location) == z) Declencher(z);
        }

        protected virtual void ClicFond(MouseEventArgs e) { }

        private void Declencher(Zone z)
        {
            // Rechecked because the zone may have been disabled or hidden between press and
            // release, and keyboard activation also comes here.
            if (z.Actif && z.Visible && z.Clic != null) z.Clic();
        }

        protected void Focaliser(Zone z)
        {
            // Leaves at most one zone focused; null or a zone outside the list clears focus.
            foreach (Zone autre in zones) autre.Focus = (autre == z);
            Invalidate();
        }

        protected override bool ProcessDialogKey(Keys touche)
        {
            Keys code = touche & Keys.KeyCode;
            // Escape goes to Echap first, even in a text box; a false return lets normal handling
            // go on.
            if (code == Keys.Escape && Echap()) return true;
            // With a text box active, zone navigation is bypassed and keys take the normal dialog
            // path.
            if (ActiveControl is TextBoxBase) return base.ProcessDialogKey(touche);
            List<Zone> visibles = zones.FindAll(z => z.Visible && z.Actif);
            int i = visibles.FindIndex(z => z.Focus);
            if (code == Keys.Tab) clavier = true;
            if (code == Keys.Tab && visibles.Count > 0)
            {
                bool arriere = (touche & Keys.Shift) == Keys.Shift;
                int n = i < 0 ? (arriere ? 0 : -1) : i;
                // Wraps both ways: with 3 zones and none focused, Tab gives -1+1=0, the first, and
                // Shift+Tab gives ((0-1)%3+3)%3=2, the last.
                Focaliser(visibles[((n + (arriere ? -1 : 1)) % visibles.Count + visibles.Count) % visibles.Count]);
                return true;
            }
            if ((code == Keys.Enter || code == Keys.Space) && i >= 0)
            {
                Zone z = visibles[i];
                // Keyboard activation mimics a press: depth jumps to 0.6 and eases back to 0 over
                // 200 ms.
                z.Appui.Fixer(0.6);
                z.Appui.Aller(0, 200);
                Animer();
                Declencher(z);
                return true;
            }
            return base.ProcessDialogKey(touche);
        }

        protected virtual bool Echap() { return false; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timers so that no tick or tooltip fires on a closed form.
            anim.Stop();
            delaiBulle.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                anim.Dispose();
                delaiBulle.Dispose();
                bulle.Dispose();
                if (fond != null) fond.Dispose();
            }
            base.Dispose(disposing);
        }

        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr h, string app, string liste);

        // Assombrit un contrôle natif (barres de défilement, listes...) une fois créé.
        protected static void Assombrir(Control c)
        {
            // Hooked to HandleCreated because SetWindowTheme needs a handle; a recreated handle is
            // themed again. Exceptions from the call are ignored.
            c.HandleCreated += (s, e) =>
            {
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
            };
        }

        /// <summary>
        /// Subclasses list logical rectangles that animate without a tween; while any are listed,
        /// Tick keeps repainting only those areas.
        /// </summary>
        protected virtual IEnumerable<RectangleF> ZonesContinues()
        {
            yield break;
        }
    }
}
