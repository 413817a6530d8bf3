/*
 * Shows a fixed-size window that collects an optional machine name, a password with its
 * confirmation and a consent toggle, then calls Agent.Installer or Agent.Desinstaller. The
 * constructor reads the install state, the ID and the saved settings once, and the installed flag
 * then sets labels, button layout and whether a password is required. Placer positions the real
 * text boxes, Dessiner draws everything else, and ApercuControles draws sample text and dots
 * inside the fields. Afficher shows results, and its colour also picks the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>Panneau d'installation / réglages de l'agent.</summary>
    internal class FenetreInstallation : FenetreK
    {
        private readonly TextBox nom = new TextBox();
        private readonly TextBox mdp1 = new TextBox();
        private readonly TextBox mdp2 = new TextBox();
        private readonly Zone btInstaller, btDesinstaller, btAccord;
        /// <summary>
        /// Animates the toggle knob between 0 (off) and 1 (on).
        /// </summary>
        private readonly Tween bascule = new Tween();

        /// <summary>
        /// User-consent setting passed to Agent.Installer.
        /// </summary>
        private bool accord;
        private string message;
        /// <summary>
        /// Red also works as the error flag: Dessiner draws a cross for red and a check for any
        /// other colour.
        /// </summary>
        private Color couleurMessage = Theme.Rouge;

        /// <summary>
        /// Set once in the constructor and not updated after a successful install.
        /// </summary>
        private readonly bool installe;
        private readonly string id;

        public FenetreInstallation() : this(Agent.EstInstalle(), Agent.CalculerId(), ConfigAgent.Charger()) { }

        public FenetreInstallation(bool installe, string id, ConfigAgent c) : base(480, 640)
        {
            this.Text = installe ? "Zentatra Agent — réglages" : "Zentatra Agent — installation";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.installe = installe;
            this.id = id;
            // Null settings leave the name empty and consent off.
            if (c != null) { nom.Text = c.Nom ?? ""; accord = c.Accord; }
            bascule.Fixer(accord ? 1 : 0);

            mdp1.UseSystemPasswordChar = mdp2.UseSystemPasswordChar = true;
            nom.MaxLength = 80;
            foreach (var t in new[] { nom, mdp1, mdp2 })
            {
                t.BorderStyle = BorderStyle.None;
                t.BackColor = Theme.Ardoise;
                t.ForeColor = Theme.Texte;
                // Focus changes trigger a repaint so Dessiner can outline the focused field.
                t.GotFocus += delegate { Invalidate(); };
                t.LostFocus += delegate { Invalidate(); };
                Controls.Add(t);
            }
            mdp2.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter in the confirmation box submits the form, and the key is kept from
                // reaching the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Installer(); }
            };

            // An invisible hit area over the whole consent row, so clicking the label also flips
            // the toggle.
            btAccord = new Zone(null, null, GenreZone.Fantome) { R = new RectangleF(20, 446, 440, 44) };
            btInstaller = new Zone(installe ? "Enregistrer les réglages" : "Installer l’agent",
                installe ? "coche" : "bouclier", GenreZone.Principal);
            btDesinstaller = new Zone("Désinstaller", "arret", GenreZone.Danger) { Visible = installe };
            // When installed, the save button narrows to leave room on the left for the uninstall
            // button on the same row; otherwise it spans the full width.
            btInstaller.R = installe ? new RectangleF(186, 540, 270, 50) : new RectangleF(24, 540, 432, 50);
            btDesinstaller.R = new RectangleF(24, 540, 150, 50);
            zones.AddRange(new[] { btAccord, btDesinstaller, btInstaller });
            // The flag flips at once; only the knob moves, over 200 ms.
            btAccord.Clic = delegate { accord = !accord; bascule.Aller(accord ? 1 : 0, 200); Animer(); };
            btInstaller.Clic = delegate { Installer(); };
            btDesinstaller.Clic = delegate { Desinstaller(); };
        }

        /// <summary>
        /// Top of each field frame (name, password, confirmation); labels sit 20 above it and text
        /// boxes 10 below it.
        /// </summary>
        private static readonly float[] Y = { 244, 314, 384 };

        protected override void Placer()
        {
            foreach (var t in new[] { nom, mdp1, mdp2 }) t.Font = Theme.CorpsControle(14.5f * k);
            nom.Bounds = R(40, Y[0] + 10, 400, 22);
            mdp1.Bounds = R(40, Y[1] + 10, 400, 22);
            mdp2.Bounds = R(40, Y[2] + 10, 400, 22);
        }

        protected override bool AnimationsPropres() { return bascule.EnCours; }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            Theme.Halo(g, new PointF(45, 43), 34, Theme.Orange, 0.16);
            Theme.Logo(g, new RectangleF(28, 26, 34, 34));
            using (var br = new SolidBrush(Theme.Texte))
                g.DrawString("Zentatra Agent", Theme.Quantico(22, true), br, 71, 21);
            Theme.Espace(g, "ACCÈS SANS SURVEILLANCE · VELDARA", Theme.Corps(9.5f, true), Theme.Texte3, 73, 48, 1.6f);
            Theme.Pastille(g, installe ? "INSTALLÉ" : "À INSTALLER", installe ? Theme.Signal : Theme.Ambre, l - 24, 30, Anim.Respiration(2.8));

            Theme.Paragraphe(g, "Les techniciens VELDARA pourront se connecter à ce poste avec ce mot de passe, même sans personne devant. Un bandeau reste visible pendant chaque session.",
                Theme.Corps(13), Theme.Texte2, new RectangleF(26, 86, l - 52, 60));

            var carte = new RectangleF(24, 150, l - 48, 62);
            Theme.Carte(g, carte, 14);
            Theme.Icone(g, "ecran", new RectangleF(carte.X + 18, carte.Y + 20, 22, 22), Theme.Texte2);
            Theme.Espace(g, "ID DU POSTE", Theme.Corps(10, true), Theme.Texte3, carte.X + 52, carte.Y + 14, 1.5f);
            using (var br = new SolidBrush(Theme.Texte3))
                g.DrawString(installe ? "à donner au technicien" : "attribué à l’installation", Theme.Corps(11.5f), br, carte.X + 52, carte.Y + 32);
            Theme.Texte1(g, Hote.FormaterId(id), Theme.Quantico(26, true), Theme.Texte,
                new RectangleF(carte.X + 180, carte.Y + 10, carte.Width - 198, 42), StringAlignment.Far, StringAlignment.Center);

            // The password label follows Installer's rule: once installed, an empty password keeps
            // the current one.
            string[] libelles = { "NOM DU POSTE · FACULTATIF", installe ? "NOUVEAU MOT DE PASSE · VIDE = INCHANGÉ" : "MOT DE PASSE D’ACCÈS · 10 CARACTÈRES MINIMUM", "CONFIRMATION" };
            var champs = new[] { nom, mdp1, mdp2 };
            for (int i = 0; i < 3; i++)
            {
                Theme.Espace(g, libelles[i], Theme.Corps(10, true), Theme.Texte3, 26, Y[i] - 20, 1.4f);
                var r = new RectangleF(24, Y[i], l - 48, 42);
                Theme.Remplir(g, r, 10, Theme.Ardoise);
                // The focused field gets a thicker orange outline; the others a faint white one.
                bool actif = champs[i].Focused;
                Theme.Contour(g, r, 10, actif ? Theme.Alpha(Theme.Orange, 0.8) : Color.FromArgb(30, 255, 255, 255), actif ? 1.4f : 1f);
            }

            // Case « demander l'accord de l'utilisateur »
            var cv = bascule.V;
            var caseAccord = new RectangleF(30, 458, 40, 22);
            // cv from 0 to 1 blends the track colour and slides the knob 18 px, from X+11 to X+29;
            // the knob colour switches at the halfway point.
            Theme.Remplir(g, caseAccord, 11, Theme.Melange(Theme.Relief, Theme.Alpha(Theme.Signal, 0.85), cv));
            Theme.Contour(g, caseAccord, 11, Color.FromArgb(40, 255, 255, 255), 1f);
            Theme.Disque(g, new PointF(caseAccord.X + 11 + (float)(18 * cv), caseAccord.Y + 11), 8, cv > 0.5 ? Theme.Encre : Theme.Texte2);
            using (var br = new SolidBrush(Theme.Texte))
                g.DrawString("Demander l’accord de l’utilisateur", Theme.Corps(13.5f, true), br, 82, 450);
            using (var br = new SolidBrush(Theme.Texte3))
                g.DrawString("s’il a ouvert sa session (30 s pour accepter)", Theme.Corps(12), br, 82, 469);

            if (message != null)
            {
                Theme.Icone(g, couleurMessage == Theme.Rouge ? "croix" : "coche", new RectangleF(26, 504, 16, 16), couleurMessage, 2f);
                Theme.Texte1(g, message, Theme.Corps(12.5f, true), couleurMessage, new RectangleF(48, 500, l - 72, 24), StringAlignment.Near, StringAlignment.Center);
            }
            Theme.Icone(g, "bouclier", new RectangleF(26, h - 32, 16, 16), Theme.Texte3, 1.5f);
            using (var br = new SolidBrush(Theme.Texte3))
                g.DrawString("Service « Zentatra Agent (VELDARA) » · désinstallable depuis Paramètres › Applications.", Theme.Corps(11.5f), br, 48, h - 32);
        }

        protected override void ApercuControles(Graphics g)
        {
            using (var br = new SolidBrush(Theme.Texte))
                g.DrawString(nom.Text.Length > 0 ? nom.Text : "Accueil – PC 2", Theme.Corps(14.5f), br, 40, Y[0] + 10);
            // Always twelve dots at 13 px steps, whatever the length of the password.
            for (int i = 1; i < 3; i++)
                for (int p = 0; p < 12; p++)
                    Theme.Disque(g, new PointF(46 + p * 13, Y[i] + 21), 3.5f, Theme.Texte2);
        }

        private void Afficher(string m, Color c) { message = m; couleurMessage = c; Invalidate(); }

        private void Installer()
        {
            string m1 = mdp1.Text, m2 = mdp2.Text;
            // Checks always run on a first install, but once installed only if a new password was
            // typed; for example, saving with both fields empty keeps the stored hash.
            if (!installe || m1.Length > 0)
            {
                if (m1.Length < 10) { Afficher("Le mot de passe doit faire au moins 10 caractères.", Theme.Rouge); return; }
                if (m1 != m2) { Afficher("Les deux mots de passe ne sont pas identiques.", Theme.Rouge); return; }
            }
            Cursor = Cursors.WaitCursor;
            // The call below runs on the UI thread and blocks the window until the service has
            // started or the wait times out.
            btInstaller.Actif = false;
            Invalidate();
            try
            {
                // A null server keeps the saved server or the default.
                Agent.Installer(m1, accord, nom.Text, null);
                // The fields are cleared only on success.
                mdp1.Clear(); mdp2.Clear();
                Afficher("Agent " + (installe ? "mis à jour" : "installé") + ". ID du poste : " + Hote.FormaterId(id), Theme.Signal);
            }
            catch (Exception ex) { Afficher("Échec : " + ex.Message, Theme.Rouge); }
            finally { Cursor = Cursors.Default; btInstaller.Actif = true; Invalidate(); }
        }

        private void Desinstaller()
        {
            // Cancelling the confirmation returns without any change.
            if (!FenetreDialogue.Demander(this, "Désinstaller l’agent Zentatra ?",
                    "Les techniciens VELDARA ne pourront plus se connecter à ce poste sans le QS.",
                    "Désinstaller", "Annuler", "arret", Theme.Rouge))
                return;
            try
            {
                Agent.Desinstaller();
                FenetreDialogue.Demander(this, "Agent désinstallé", "Le service Zentatra Agent a été retiré de ce poste.", "OK", null, "coche", Theme.Signal);
                // The window closes only after a successful removal; on error the message stays
                // visible.
                Close();
            }
            catch (Exception ex) { Afficher("Échec : " + ex.Message, Theme.Rouge); }
        }
    }
}
