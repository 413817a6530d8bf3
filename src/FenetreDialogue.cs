/*
 * Shows a modal confirmation: a tinted icon badge, a title, a paragraph, an OK zone and an
 * optional Cancel zone. Demander builds one, shows it modally, disposes it and returns true only
 * for DialogResult.OK. Escape and Cancel both set Cancel, so any close other than OK counts as a
 * refusal.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>
    /// Dialogue modal : icône dans une pastille teintée, boutons de 44 px.
    /// </summary>
    internal class FenetreDialogue : FenetreK
    {
        readonly string titre, texte, icone;
        readonly Color couleur;
        readonly Zone btOk, btAnnuler;

        public FenetreDialogue(string titre, string texte, string ok, string annuler, string icone, Color couleur) : base(480, 260)
        {
            this.titre = titre; this.texte = texte;
            // A null icon falls back to bouclier.
            this.icone = icone ?? "bouclier";
            this.couleur = couleur;
            Accent = couleur;
            Text = "Zentatra";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            ShowInTaskbar = true;

            // Only Theme.Rouge selects the Danger style for OK. Any other colour gives Principal.
            btOk = new Zone(ok, null, couleur == Theme.Rouge ? GenreZone.Danger : GenreZone.Principal)
            { R = new RectangleF(306, 196, 150, 44) };
            btAnnuler = new Zone(annuler, null, GenreZone.Secondaire)
            { R = new RectangleF(176, 196, 120, 44), Visible = annuler != null };
            zones.Add(btAnnuler); zones.Add(btOk);
            btOk.Clic = () => { DialogResult = DialogResult.OK; Close(); };
            btAnnuler.Clic = () => { DialogResult = DialogResult.Cancel; Close(); };
            Focaliser(btOk);
        }

        protected override bool Echap()
        {
            DialogResult = DialogResult.Cancel; Close(); return true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The dialog activates itself, forces itself to the foreground and flashes its title.
            Activate();
            Natif.SetForegroundWindow(Handle);
            Natif.FlashWindow(Handle, true);
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            var c = new PointF(52, 58);
            Theme.Halo(g, c, 40, couleur, 0.22);
            Theme.Remplir(g, new RectangleF(c.X - 22, c.Y - 22, 44, 44), 12, Theme.Alpha(couleur, 0.14));
            Theme.Contour(g, new RectangleF(c.X - 22, c.Y - 22, 44, 44), 12, Theme.Alpha(couleur, 0.45), 1);
            Theme.Icone(g, icone, new RectangleF(c.X - 11, c.Y - 11, 22, 22), couleur);
            using (var b = new SolidBrush(Theme.Texte))
                g.DrawString(titre, Theme.Quantico(19, true), b, new RectangleF(92, 34, l - 116, 52));
            Theme.Paragraphe(g, texte, Theme.Corps(13.5f), Theme.Texte2, new RectangleF(92, 86, l - 116, 100));
        }

        public static bool Demander(IWin32Window parent, string titre, string texte, string ok, string annuler, string icone, Color couleur)
        {
            using (var f = new FenetreDialogue(titre, texte, ok, annuler, icone, couleur))
                return (parent == null ? f.ShowDialog() : f.ShowDialog(parent)) == DialogResult.OK;
        }
    }
}
