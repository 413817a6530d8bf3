/*
 * Draws a helper's laser trail and pen strokes on a click-through layered window covering one
 * screen zone, and runs a fixed set of emergency actions and process operations on the
 * workstation. Superposition keeps strokes by id and a short timed laser history, repaints only
 * the changed rectangle into a premultiplied 32-bit DIB that GDI+ draws into directly, then pushes
 * that rectangle with UpdateLayeredWindowIndirect. Montrer must run first, since it creates the
 * handle and the surface that every repaint needs. Outils runs whitelisted actions on a background
 * thread and answers through a callback; as agent it launches programs with the logged-on user's
 * token, and it lists or kills processes while refusing protected names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zentatra
{
    // =====================================================================
    //  La superposition (surimpression sur l'affichage du poste) : laser +
    //  traits de dessin. Exclue de la capture (ExclureDeLaCaptureStrict).
    //  Le rendu est fait en Bitmap 32 bits prémultiplié dans la DIB
    //  de UpdateLayeredWindow (per-pixel alpha). Seule la région modifiée
    //  est repoussée ; le minuteur d'animation s'arrête quand le laser est
    //  éteint.
    // =====================================================================
    class Superposition : Form
    {
        /// <summary>
        /// Every incoming coordinate is a 0..1 fraction scaled by this rectangle's width and
        /// height.
        /// </summary>
        public Rectangle Zone { get { return zone; } }
        /// <summary>
        /// While true, Pousser skips the dirty-rectangle path, so the window first receives the
        /// whole surface in one full update.
        /// </summary>
        bool premiere = true;  // 1ère image sans région

        readonly Rectangle zone;
        /// <summary>
        /// Height divided by 1080, kept within 1..3: a 2160-pixel zone gives 2, a 720-pixel zone
        /// gives 1, a 4320-pixel zone is capped at 3.
        /// </summary>
        readonly float s;                     // facteur d'échelle (épaisseurs en pixels physiques)
        /// <summary>
        /// hdcMem has hbmp selected into it; ancien is the object it replaced and is restored in
        /// Dispose before DeleteDC; bits is the DIB pixel memory that surface wraps, so GDI+
        /// drawing and UpdateLayeredWindow use the same pixels.
        /// </summary>
        IntPtr hdcMem, hbmp, ancien, bits;
        Bitmap surface; Graphics g;
        /// <summary>
        /// Counts points across all strokes; Dessin stops adding at 100000 and only Effacer resets
        /// it.
        /// </summary>
        int totalPoints;
        /// <summary>
        /// Holds five structures at offsets 0, 8, 16, 24 and 32 that UPDATELAYEREDWINDOWINFO points
        /// to.
        /// </summary>
        IntPtr memInfo;                       // buffer non managé pour UPDATELAYEREDWINDOWINFO

        /// <summary>
        /// One pen stroke; Bornes is the union of its padded segment bounds, which Repeindre uses
        /// to skip strokes outside the dirty rectangle.
        /// </summary>
        class Trait
        {
            public List<PointF> Pts = new List<PointF>();
            public Color Couleur; public float Epaisseur;
            public RectangleF Bornes = RectangleF.Empty;
        }
        /// <summary>
        /// T is the Anim.Ms time of arrival, used to age and drop trail points.
        /// </summary>
        struct PointLaser { public PointF P; public double T; }

        /// <summary>
        /// Lets Dessin append to an existing stroke by its id.
        /// </summary>
        readonly Dictionary<string, Trait> traits = new Dictionary<string, Trait>();
        /// <summary>
        /// Creation order, so later strokes paint over earlier ones.
        /// </summary>
        readonly List<Trait> ordre = new List<Trait>();
        /// <summary>
        /// At most 200 points, trimmed by count in Laser and by age in Animer.
        /// </summary>
        readonly List<PointLaser> laser = new List<PointLaser>();
        const double TRAINEE = 380;           // durée de persistance du laser (ms)
        const double FONDU_FIN = 300;         // fondu de fin de session de laser
        const double INACTIF = 3000;          // sans nouveau point de laser depuis : session finie
        /// <summary>
        /// finLaser is -1 when no fade is running; dernierLaser is -1 when no point arrived since
        /// the overlay last went idle.
        /// </summary>
        double finLaser = -1, dernierLaser = -1;
        /// <summary>
        /// Last painted laser rectangle, so the next frame also clears where the trail was.
        /// </summary>
        Rectangle bornesLaserAvant = Rectangle.Empty;
        /// <summary>
        /// Ticks on the UI thread about every 16 ms, and runs only while a laser session is active
        /// or fading.
        /// </summary>
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 16 };

        public Superposition(Rectangle zone)
        {
            this.zone = zone;
            s = Math.Max(1f, Math.Min(3f, zone.Height / 1080f));
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None;
            Bounds = zone;
            // Every tick goes through Animer, which stops the timer once the laser is gone.
            anim.Tick += delegate { Animer(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // ExStyle de base : layered | toolwindow | noactivate | topmost | transparent (clic traverse)
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80000 | 0x80 | 0x08000000 | 0x08 | 0x20;
                return cp;
            }
        }
        /// <summary>
        /// Keeps Show in Montrer from taking focus away from the user's application.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Order matters: the handle is created and passed to ExclureDeLaCaptureStrict before any
        /// pixel is pushed, the surface exists before the first push, and that full push happens
        /// before the window becomes visible.
        /// </summary>
        public void Montrer()
        {
            IntPtr h = Handle;                   // crée le HWND
            Natif.ExclureDeLaCaptureStrict(h);
            CreerSurface();
            Pousser(Rectangle.Empty);
            Show();
            Natif.AuDessus(Handle);
        }

        void CreerSurface()
        {
            Natif.BITMAPINFOHEADER bi = new Natif.BITMAPINFOHEADER();
            // A negative height gives a top-down DIB, so row 0 is the top, matching the Bitmap
            // built on the same memory with a positive stride of Width*4 bytes.
            bi.biSize = 40; bi.biWidth = zone.Width; bi.biHeight = -zone.Height; bi.biPlanes = 1; bi.biBitCount = 32;
            IntPtr ecran = Natif.GetDC(IntPtr.Zero);
            try
            {
                hdcMem = Natif.CreateCompatibleDC(ecran);
                // bits receives the pixel address that the Bitmap below is built on.
                hbmp = Natif.CreateDIBSection(ecran, ref bi, 0, out bits, IntPtr.Zero, 0);
                ancien = Natif.SelectObject(hdcMem, hbmp);
            }
            finally { Natif.ReleaseDC(IntPtr.Zero, ecran); }
            // Bitmap habillant la DIB : GDI+ dessine directement dans les bits
            surface = new Bitmap(zone.Width, zone.Height, zone.Width * 4,
                                 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            // One Graphics for the overlay's lifetime; Repeindre sets its clip and compositing
            // mode per repaint.
            g = Graphics.FromImage(surface);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // 64 bytes covers the five structures, the last (RECT) ending at offset 48.
            memInfo = Marshal.AllocHGlobal(64);
        }

        // Pousse la DIB à l'écran ; `sale` = région modifiée (fenêtre-écran).
        // Si la mise à jour en région échoue, repli pleine fenêtre.
        void Pousser(Rectangle sale)
        {
            // Does nothing before CreerSurface or after Dispose has zeroed hdcMem.
            if (hdcMem == IntPtr.Zero || !IsHandleCreated) return;
            Natif.POINT topLeft = new Natif.POINT { X = zone.X, Y = zone.Y };
            Natif.POINT origine = new Natif.POINT { X = 0, Y = 0 };
            Natif.SIZE taille = new Natif.SIZE(zone.Width, zone.Height);
            // AlphaFormat 1 says the source pixels are premultiplied, which matches the
            // Format32bppPArgb surface.
            Natif.BLENDFUNCTION bf = new Natif.BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 }; // AC_SRC_ALPHA
            // The partial path runs only after the first full push and with a non-empty dirty
            // rectangle; otherwise control falls through to the full update.
            if (!premiere && !sale.IsEmpty)
            {
                // POINT and SIZE take 8 bytes each, BLENDFUNCTION sits in its own 8-byte slot,
                // RECT takes 16 bytes from offset 32.
                IntPtr pDst = memInfo, pSize = memInfo + 8, pSrc = memInfo + 16, pBlend = memInfo + 24, pDirty = memInfo + 32;
                Marshal.StructureToPtr(topLeft, pDst, false);
                Marshal.StructureToPtr(taille, pSize, false);
                Marshal.StructureToPtr(origine, pSrc, false);
                Marshal.StructureToPtr(bf, pBlend, false);
                // sale is in window coordinates, which are also the surface's pixel coordinates.
                Marshal.StructureToPtr(new Natif.RECT { Left = sale.Left, Top = sale.Top, Right = sale.Right, Bottom = sale.Bottom }, pDirty, false);
                Natif.UPDATELAYEREDWINDOWINFO info = new Natif.UPDATELAYEREDWINDOWINFO
                {
                    cbSize = Marshal.SizeOf(typeof(Natif.UPDATELAYEREDWINDOWINFO)),
                    hdcDst = IntPtr.Zero, pptDst = pDst, psize = pSize,
                    hdcSrc = hdcMem, pptSrc = pSrc, crKey = 0, pblend = pBlend,
                    dwFlags = 2 /* ULW_ALPHA */, prcDirty = pDirty
                };
                // On success, return; on failure fall through and push the whole window instead.
                if (Natif.UpdateLayeredWindowIndirect(Handle, ref info)) return;
            }
            // Full update of the entire DIB; only after it does premiere become false.
            Natif.UpdateLayeredWindow(Handle, IntPtr.Zero, ref topLeft, ref taille, hdcMem, ref origine, 0, ref bf, 2 /* ULW_ALPHA */);
            premiere = false;
        }

        /// <summary>
        /// x and y are fractions clamped to 0..1: x = 0.5 on a 1920-wide zone gives 960. A new
        /// point cancels a running fade and restarts the timer.
        /// </summary>
        public void Laser(double x, double y)
        {
            double now = Anim.Ms;
            laser.Add(new PointLaser { P = new PointF((float)(Borne(x) * zone.Width), (float)(Borne(y) * zone.Height)), T = now });
            // Keeps only the newest 200 points.
            if (laser.Count > 200) laser.RemoveRange(0, laser.Count - 200);
            finLaser = -1; dernierLaser = now;
            if (!anim.Enabled) anim.Start();
        }
        // la session de laser est finie, on lance le fondu (pas de coupure sèche)
        public void LaserFin() { if (finLaser < 0 && laser.Count > 0) finLaser = Anim.Ms; if (!anim.Enabled) anim.Start(); }

        /// <summary>
        /// Appends points to the stroke with this id, creating it when unknown and fewer than 2000
        /// strokes exist. Empty ids become "-", and ids are cut at 64 characters, so two ids
        /// sharing their first 64 characters feed one stroke. Colour and thickness are fixed at
        /// creation; later calls ignore couleur and epaisseur.
        /// </summary>
        public void Dessin(string id, System.Collections.IEnumerable pts, string couleur, double epaisseur)
        {
            if (string.IsNullOrEmpty(id)) id = "-";
            if (id.Length > 64) id = id.Substring(0, 64);
            Trait t;
            if (!traits.TryGetValue(id, out t))
            {
                if (traits.Count >= 2000) return;
                // Thickness clamped to 1..12 then scaled: epaisseur 20 with s = 2 gives 12*2 = 24
                // pixels.
                t = new Trait { Couleur = Couleur(couleur), Epaisseur = (float)(Math.Max(1, Math.Min(12, epaisseur)) * s) };
                traits[id] = t; ordre.Add(t);
            }
            // With 5 existing points debut is 4, so the repainted bounds include the segment from
            // the old last point to the new ones; a new stroke starts at 0.
            int debut = Math.Max(0, t.Pts.Count - 1);   // on redessine aussi le dernier point (lien avec le nouveau)
            foreach (object o in pts)
            {
                // Global cap across all strokes; excess points are dropped silently.
                if (totalPoints >= 100000) break;
                System.Collections.IList p = o as System.Collections.IList;
                // Items that are not a list of at least two values, fail numeric conversion or are
                // NaN are skipped; infinities are clamped by Borne to 0 or 1.
                if (p == null || p.Count < 2) continue;
                double x, y;
                try { x = Convert.ToDouble(p[0], System.Globalization.CultureInfo.InvariantCulture); y = Convert.ToDouble(p[1], System.Globalization.CultureInfo.InvariantCulture); }
                catch { continue; }
                if (double.IsNaN(x) || double.IsNaN(y)) continue;
                t.Pts.Add(new PointF((float)(Borne(x) * zone.Width), (float)(Borne(y) * zone.Height)));
                totalPoints++;
            }
            // A stroke that never received a valid point stays registered with empty Bornes, so
            // Repeindre never draws it.
            if (t.Pts.Count == 0) return;
            // The margin of thickness plus 4*s covers the dark outline, drawn 2*s wider, and the
            // round caps.
            RectangleF bo = Bornes(t.Pts, debut, t.Epaisseur + 4 * s);
            t.Bornes = t.Bornes.IsEmpty ? bo : RectangleF.Union(t.Bornes, bo);
            // Rectangle.Ceiling rounds each value up before the repaint.
            Repeindre(Rectangle.Ceiling(bo));
        }

        /// <summary>
        /// Strokes and the point count are cleared and the whole zone is repainted; the laser is
        /// untouched and is redrawn by that repaint.
        /// </summary>
        public void Effacer() { traits.Clear(); ordre.Clear(); totalPoints = 0; Repeindre(new Rectangle(0, 0, zone.Width, zone.Height)); }

        // ---- utilitaires ----
        static double Borne(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Accepts only "#RRGGBB": "#FF8000" gives an opaque (255, 128, 0); anything else, such as
        /// "#F80" or "FF8000", gives Theme.Orange.
        /// </summary>
        static Color Couleur(string c)
        {
            if (c != null && c.Length == 7 && c[0] == '#')
            {
                int v;
                if (int.TryParse(c.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out v))
                    return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
            }
            return Theme.Orange;
        }
        /// <summary>
        /// Padded bounding box of points from debut to the end; callers always pass at least one
        /// point at or after debut.
        /// </summary>
        static RectangleF Bornes(List<PointF> pts, int debut, float marge)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = debut; i < pts.Count; i++)
            {
                minX = Math.Min(minX, pts[i].X); minY = Math.Min(minY, pts[i].Y);
                maxX = Math.Max(maxX, pts[i].X); maxY = Math.Max(maxY, pts[i].Y);
            }
            return RectangleF.FromLTRB(minX - marge, minY - marge, maxX + marge, maxY + marge);
        }

        // ---- rendu sur la couche ----
        void Animer()
        {
            // One timestamp for the whole frame.
            double t = Anim.Ms;
            int coupe = 0;
            while (coupe < laser.Count - 1 && t - laser[coupe].T > TRAINEE) coupe++;
            // Drops aged points but always keeps the newest: with points at 0, 100 and 500 ms and
            // t = 600, the first two (over 380 ms old) go and the 500 ms point stays, so a still
            // pointer remains visible.
            if (coupe > 0) laser.RemoveRange(0, coupe);
            // Without LaserFin, a fade starts 3000 ms after the last point.
            if (finLaser < 0 && dernierLaser > 0 && t - dernierLaser > INACTIF) finLaser = t;   // aucune fin reçue
            // Active while points remain and either no fade started or it began less than 300 ms
            // ago.
            bool actif = laser.Count > 0 && (finLaser < 0 || t - finLaser < FONDU_FIN);
            Rectangle bornesApres = actif ? BornesLaser(t) : Rectangle.Empty;
            // The dirty area joins the previous and current laser bounds, so the trail left behind
            // is erased.
            Rectangle sale = bornesLaserAvant.IsEmpty ? bornesApres : (bornesApres.IsEmpty ? bornesLaserAvant : Rectangle.Union(bornesLaserAvant, bornesApres));
            bornesLaserAvant = bornesApres;
            // Going idle resets all laser state and stops the timer; sale still holds the previous
            // bounds, so the last drawn laser is wiped by the repaint below.
            if (!actif) { laser.Clear(); finLaser = -1; dernierLaser = -1; anim.Stop(); }  // dormant : aucun coût
            if (!sale.IsEmpty) Repeindre(sale);
        }
        /// <summary>
        /// The margin of 30*s exceeds the 24*s passed to Theme.Halo and half the widest trail pen
        /// (7.5*s).
        /// </summary>
        Rectangle BornesLaser(double t)
        {
            if (laser.Count == 0) return Rectangle.Empty;
            List<PointF> pts = laser.ConvertAll(p => p.P);
            return Rectangle.Ceiling(Bornes(pts, 0, 30 * s));
        }

        /// <summary>
        /// Clips to the zone, clears the rectangle to transparent, redraws the strokes it touches
        /// in creation order and the laser on top, flushes GDI+ and pushes only that rectangle.
        /// Pixels outside it keep their previous content.
        /// </summary>
        void Repeindre(Rectangle r)
        {
            if (g == null) return;
            // Bounds from strokes near the edge can extend beyond the zone; they are cut to the
            // surface.
            r.Intersect(new Rectangle(0, 0, zone.Width, zone.Height));
            if (r.IsEmpty) return;
            g.SetClip(r);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            // SourceCopy writes the zero-alpha pixels; with SourceOver a transparent fill would
            // leave the old pixels unchanged.
            using (SolidBrush effacer = new SolidBrush(Color.FromArgb(0, 0, 0, 0))) g.FillRectangle(effacer, r);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            foreach (Trait t in ordre)
                if (t.Bornes.IntersectsWith(r)) DessinerTrait(t);
            // The laser is drawn on every repaint, so stroke repaints also keep any laser inside
            // the clip intact.
            DessinerLaser();
            g.ResetClip();
            g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);   // GDI+ doit avoir fini avant UpdateLayeredWindow
            Pousser(r);
        }

        /// <summary>
        /// Both paths draw a dark translucent rim first, then the colour. The rim is alpha 90
        /// black: radius half thickness plus s for a single point, and a pen 2*s wider than the
        /// stroke for a line. Every call draws all of the stroke's points.
        /// </summary>
        void DessinerTrait(Trait t)
        {
            if (t.Pts.Count == 1)
            {
                Theme.Disque(g, t.Pts[0], t.Epaisseur / 2 + s, Color.FromArgb(90, 0, 0, 0));
                Theme.Disque(g, t.Pts[0], t.Epaisseur / 2, t.Couleur);
                return;
            }
            // Points are copied because DrawLines takes an array.
            PointF[] pts = t.Pts.ToArray();
            using (Pen contour = new Pen(Color.FromArgb(90, 0, 0, 0), t.Epaisseur + 2 * s) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                g.DrawLines(contour, pts);
            using (Pen trait = new Pen(t.Couleur, t.Epaisseur) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                g.DrawLines(trait, pts);
        }

        // Laser : traînée qui s'estompe avec l'âge des points, puis halo +
        // disques sur le dernier point. Session finie : fondu sur FONDU_FIN.
        void DessinerLaser()
        {
            // Trail segments fade with age, then a halo and two discs mark the newest point; all
            // alpha values are multiplied by the fade factor.
            if (laser.Count == 0) return;
            double t = Anim.Ms;
            // Fade factor is 1 with no end time, and 0.5 at 150 ms after finLaser.
            double fondu = finLaser < 0 ? 1 : Math.Max(0, 1 - (t - finLaser) / FONDU_FIN);
            if (fondu <= 0) return;
            for (int i = 1; i < laser.Count; i++)
            {
                // Each segment takes the age of its end point: a segment 190 ms old gets 0.5, so
                // alpha 0.375 and width (1.5 + 3)*s = 4.5*s.
                double age = 1 - Math.Min(1, (t - laser[i].T) / TRAINEE);
                if (age <= 0) continue;
                using (Pen p = new Pen(Theme.Alpha(Theme.Orange, 0.75 * age * fondu), (float)((1.5 + 6 * age) * s)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawLine(p, laser[i - 1].P, laser[i].P);
            }
            // The newest point receives the halo and discs.
            PointF dernier = laser[laser.Count - 1].P;
            Theme.Halo(g, dernier, 24 * s, Theme.Orange, 0.55 * fondu);
            Theme.Disque(g, dernier, 7 * s, Theme.Alpha(Theme.Orange, fondu));
            // Near-white core with alpha 230 times the fade factor.
            Theme.Disque(g, dernier, 2.6f * s, Color.FromArgb((int)(230 * fondu), 255, 240, 230));
        }

        /// <summary>
        /// The timer is managed and released only when disposing; GDI+ objects and native handles
        /// are released in both paths. Graphics and Bitmap go before the DIB they draw into, and
        /// ancien is selected back before DeleteDC. Zeroed fields make a second Dispose, and any
        /// later Pousser, do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { anim.Stop(); anim.Dispose(); }
            if (g != null) { g.Dispose(); g = null; }
            if (surface != null) { surface.Dispose(); surface = null; }
            if (hdcMem != IntPtr.Zero) { Natif.SelectObject(hdcMem, ancien); Natif.DeleteDC(hdcMem); hdcMem = IntPtr.Zero; }
            if (hbmp != IntPtr.Zero) { Natif.DeleteObject(hbmp); hbmp = IntPtr.Zero; }
            if (memInfo != IntPtr.Zero) { Marshal.FreeHGlobal(memInfo); memInfo = IntPtr.Zero; }
            base.Dispose(disposing);
        }
    }

    // =====================================================================
    //  Outils d'urgence sur le poste : on EXÉCUTE seulement des actions en
    //  LISTE BLANCHE (jamais de commande libre).
    //   - agent (service SYSTEM) : le programme DOIT s'afficher dans la session
    //     de l'utilisateur, pas dans Session 0 -> lancement via CreateProcessAsUser
    //     avec le jeton de la session.
    //   - app (tuteur) : ShellExecute sur le poste de travail du tuteur.
    //  Liste et arrêt des processus, sauf processus critiques, de protection
    //  du poste et de Zentatra lui-même.
    // =====================================================================
    static class Outils
    {
        // quoi -> {fichier, arguments}
        static readonly Dictionary<string, string[]> Programmes = new Dictionary<string, string[]>
        {
            { "gestionnaire-taches", new[] { @"System32\Taskmgr.exe", "" } },
            { "invite-commandes", new[] { @"System32\cmd.exe", "" } },
            { "powershell", new[] { @"System32\WindowsPowerShell\v1.0\powershell.exe", "" } },
            { "panneau-configuration", new[] { @"System32\control.exe", "" } },
            { "services", new[] { @"System32\mmc.exe", "services.msc" } },
            { "observateur-evenements", new[] { @"System32\mmc.exe", "eventvwr.msc" } },
            { "explorateur", new[] { "explorer.exe", "" } },
            { "parametres-reseau", new[] { @"System32\control.exe", "ncpa.cpl" } }
        };

        /// <summary>
        /// Compared without case against ProcessName, which has no extension.
        /// </summary>
        static readonly HashSet<string> Critiques = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "csrss", "wininit", "winlogon", "lsass", "services", "smss", "system", "idle",
            "registry", "memory compression", "secure system", "lsaiso"
        };

        /// <summary>
        /// Matched exactly here; Tuer also refuses two name prefixes.
        /// </summary>
        static readonly HashSet<string> Securite = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "msmpeng", "nissrv", "mssense", "sensendr", "sensecncproxy", "securityhealthservice", "hurukai"
        };

        /// <summary>
        /// The whitelist is the program keys plus the two session actions; null is refused.
        /// </summary>
        public static bool Connue(string quoi)
        {
            return quoi != null && (Programmes.ContainsKey(quoi) || quoi == "verrouiller-session" || quoi == "fermer-session");
        }

        // Exécute une action sur un fil réservé : le réseau ne doit jamais attendre.
        // reponse : (ok, raison si refus, info) ; info = précision facultative.
        public static void Executer(string quoi, bool agent, Action<bool, string, string> reponse)
        {
            // One background thread per action; any exception becomes the refusal reason, and the
            // callback runs on this thread, not the UI thread.
            Thread fil = new Thread(() =>
            {
                bool ok = false; string raison = null, info = null;
                try { ok = ExecuterFil(quoi, agent, out raison, out info); }
                catch (Exception ex) { raison = ex.Message; }
                // Exceptions thrown by the callback are swallowed so the thread ends normally; on
                // success raison is sent as null.
                try { reponse(ok, ok ? null : raison, info); } catch { }
            });
            fil.IsBackground = true; fil.Name = "Zentatra-action";
            // ShellExecute relies on COM, which the STA apartment provides.
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
        }

        static bool ExecuterFil(string quoi, bool agent, out string raison, out string info)
        {
            raison = null; info = null;
            // Checked again so a direct call cannot bypass the whitelist.
            if (!Connue(quoi)) { raison = "Action inconnue (liste blanche)."; return false; }

            if (quoi == "verrouiller-session")
            {
                // The error code comes from the last Win32 error of the failed call.
                if (Natif.LockWorkStation()) return true;
                raison = "Windows a refusé le verrouillage (code " + Marshal.GetLastWin32Error() + ").";
                return false;
            }
            if (quoi == "fermer-session")
            {
                // agent SYSTEM : WTSLogoffSession ; app (tuteur) : ExitWindowsEx
                bool fin = agent
                    ? Natif.WTSLogoffSession(IntPtr.Zero, Process.GetCurrentProcess().SessionId, false)
                    : Natif.ExitWindowsEx(0 /* EWX_LOGOFF */, Natif.SHTDN_REASON_FLAG_PLANNED);
                // WTSLogoffSession uses the current process's session id; ExitWindowsEx logs off
                // the caller's own session.
                if (fin) return true;
                raison = "Windows a refusé la fermeture de session (code " + Marshal.GetLastWin32Error() + ").";
                return false;
            }

            // d[0] is relative to the Windows folder; explorer.exe sits at its root.
            string[] d = Programmes[quoi];
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string chemin = Path.Combine(windir, d[0]);
            // A missing file is refused before any launch attempt.
            if (!File.Exists(chemin)) { raison = "Programme introuvable sur ce poste : " + d[0]; return false; }
            // Only cmd and powershell get a new console, and only in the agent path.
            bool console = quoi == "invite-commandes" || quoi == "powershell";

            if (!agent)
            {
                // app tuteur : déjà à l'écran, ShellExecute suffit
                try
                {
                    // Shell launch in the calling user's session, with the user profile as working
                    // directory.
                    ProcessStartInfo psi = new ProcessStartInfo(chemin, d[1]) { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
                    // The returned Process is disposed at once; the launched program keeps
                    // running.
                    using (Process.Start(psi)) { }
                    return true;
                }
                catch (System.ComponentModel.Win32Exception w) { raison = w.NativeErrorCode == 1223 ? "Refusé dans la fenêtre Windows de confirmation (UAC)." : w.Message; return false; }
            }

            // agent SYSTEM, 1er essai : lancement direct dans la session de l'utilisateur
            int erreur = LancerCommeUtilisateur(chemin, d[1], console);
            // 0 means the process was created.
            if (erreur == 0) return true;

            // ERROR_ELEVATION_REQUIRED : repli via l'explorateur de l'utilisateur
            if (erreur == 740)
            {
                // explorer.exe launches the target for the user: services.msc becomes the System32
                // console file itself, other entries the executable path.
                string explorer = Path.Combine(windir, "explorer.exe");
                string cible = d[1].EndsWith(".msc") ? Path.Combine(windir, "System32", d[1]) : chemin;
                // The target is quoted so paths with spaces remain one argument.
                erreur = LancerCommeUtilisateur(explorer, "\"" + cible + "\"", false);
                if (erreur == 0) { info = "Windows demande une confirmation (UAC) sur le poste : validez-la sur l’écran sécurisé."; return true; }
            }
            // These two token errors are reported as no logged-on user.
            if (erreur == 1008 || erreur == 1168) { raison = "Aucun utilisateur n’a ouvert de session sur ce poste."; return false; }
            // Any other failure, including a failed fallback, is returned with its code.
            raison = "Lancement impossible (code " + erreur + ").";
            return false;
        }
        /// <summary>
        /// Returns 0 on success or a Win32 error code. It takes the token of the current process's
        /// session, builds that user's environment and profile folder, and creates the process on
        /// the visible desktop with that token.
        /// </summary>
        static int LancerCommeUtilisateur(string exe, string args, bool nouvelleConsole)
        {
            IntPtr jeton;
            uint session = (uint)Process.GetCurrentProcess().SessionId;       // même session que le service
            if (!Natif.WTSQueryUserToken(session, out jeton)) return Marshal.GetLastWin32Error();
            IntPtr env = IntPtr.Zero;
            try
            {
                // The result is ignored; on failure env stays Zero and nothing is destroyed.
                Natif.CreateEnvironmentBlock(out env, jeton, false);
                string dossier = null;
                StringBuilder sb = new StringBuilder(260); int cch = sb.Capacity;
                // If the profile folder cannot be read, dossier stays null and the process uses
                // the caller's current directory.
                if (Natif.GetUserProfileDirectory(jeton, sb, ref cch)) dossier = sb.ToString();
                Natif.STARTUPINFO si = new Natif.STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(Natif.STARTUPINFO));
                si.lpDesktop = "winsta0\\default";                 // le bureau visible (sinon Session 0 isolée)
                Natif.PROCESS_INFORMATION pi;
                // CreateEnvironmentBlock produces a Unicode block, hence
                // CREATE_UNICODE_ENVIRONMENT.
                uint flags = Natif.CREATE_UNICODE_ENVIRONMENT | (nouvelleConsole ? 0x10u /* CREATE_NEW_CONSOLE */ : 0u);
                // The executable is quoted so a path with spaces parses as one argument.
                string ligne = "\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
                if (!Natif.CreateProcessAsUser(jeton, exe, ligne, IntPtr.Zero, IntPtr.Zero, false, flags, env, dossier, ref si, out pi))
                    return Marshal.GetLastWin32Error();
                // Handles are closed without waiting; the program keeps running.
                Natif.CloseHandle(pi.hThread); Natif.CloseHandle(pi.hProcess);
                return 0;
            }
            finally
            {
                // Runs on every path once the token exists, including failed creation.
                if (env != IntPtr.Zero) Natif.DestroyEnvironmentBlock(env);
                Natif.CloseHandle(jeton);
            }
        }

        // Processus du poste, triés par mémoire décroissante (600 au plus).
        public static List<object> ListeProcessus()
        {
            // Each entry has pid, nom and memMo, plus titre and session when readable.
            List<Dictionary<string, object>> liste = new List<Dictionary<string, object>>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // A process whose name, id or memory cannot be read is dropped; failures on
                    // titre or session only omit that key. Every Process is disposed in finally.
                    try
                    {
                        Dictionary<string, object> e = new Dictionary<string, object>();
                        string nom = p.ProcessName;
                        e["pid"] = p.Id;
                        // PIDs 4 and below, names with spaces and "Registry" stay bare; others get
                        // ".exe": "notepad" becomes "notepad.exe".
                        e["nom"] = p.Id <= 4 || nom.IndexOf(' ') >= 0 || nom == "Registry" ? nom : nom + ".exe";
                        // Bytes to megabytes with one decimal: 157286400 gives 150.0.
                        e["memMo"] = Math.Round(p.WorkingSet64 / 1048576.0, 1);
                        try
                        {
                            string titre = p.MainWindowTitle;
                            // Titles longer than 120 characters are cut.
                            if (!string.IsNullOrEmpty(titre)) e["titre"] = titre.Length > 120 ? titre.Substring(0, 120) : titre;
                        }
                        catch { }
                        try { e["session"] = p.SessionId; } catch { }
                        liste.Add(e);
                    }
                    catch { }
                }
                finally { p.Dispose(); }
            }
            // Descending memory; the cast holds because memMo is always stored as a double.
            liste.Sort((a, b) => ((double)b["memMo"]).CompareTo((double)a["memMo"]));
            List<object> res = new List<object>();
            // The 600 cap applies after sorting, so the largest consumers are kept.
            for (int i = 0; i < liste.Count && i < 600; i++) res.Add(liste[i]);
            return res;
        }

        // Termine un processus ; null si réussi, sinon la raison du refus.
        public static string Tuer(int pid)
        {
            // PIDs 4 and below, including 0 and negatives, are refused before any lookup.
            if (pid <= 4) return "Processus système critique : refusé.";
            Process moi = Process.GetCurrentProcess();
            // The agent refuses to end its own process.
            if (pid == moi.Id) return "C’est Zentatra lui-même : terminez plutôt la session.";
            Process p;
            // GetProcessById throws ArgumentException when no process has that id.
            try { p = Process.GetProcessById(pid); }
            catch (ArgumentException) { return "Processus introuvable (déjà terminé ?)."; }
            using (p)
            {
                string nom;
                // Reading the name throws if the process has exited meanwhile.
                try { nom = p.ProcessName; }
                catch { return "Processus introuvable (déjà terminé ?)."; }
                // Checks run in order: critical names, protection names or prefixes, then the
                // agent's own prefix or name.
                if (Critiques.Contains(nom)) return "Processus système critique (" + nom + ") : refusé.";
                if (Securite.Contains(nom) || nom.StartsWith("hurukai", StringComparison.OrdinalIgnoreCase) || nom.StartsWith("hlab", StringComparison.OrdinalIgnoreCase))
                    return "Protection du poste (antivirus / EDR) : refusé.";
                if (nom.StartsWith("Zentatra", StringComparison.OrdinalIgnoreCase) || string.Equals(nom, moi.ProcessName, StringComparison.OrdinalIgnoreCase))
                    return "Processus Zentatra : refusé (terminez plutôt la session).";
                // Native error 5 gets a rights message; InvalidOperationException means the
                // process already ended and counts as success.
                try { p.Kill(); }
                catch (System.ComponentModel.Win32Exception w) { return w.NativeErrorCode == 5 ? "Accès refusé : droits administrateur nécessaires, ou processus protégé." : w.Message; }
                catch (InvalidOperationException) { return null; }   // déjà terminé
                // After Kill, waits up to 3 s; a timeout is reported, while an exception from the
                // wait counts as success.
                try { if (!p.WaitForExit(3000)) return "Le processus ne s’est pas arrêté dans les 3 secondes."; }
                catch { }
                return null;
            }
        }
    }
}
