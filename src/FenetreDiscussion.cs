/*
 * Runs the chat with the technician: a read-only RichTextBox thread above a one-line input box and
 * a send zone. Valider, reached by Enter or the zone, trims the input, echoes it locally as Vous
 * and then raises Envoi. Incoming messages arrive through Recu, which appends them and re-shows
 * the window. Every appended message is also kept in apercu, which ApercuControles draws as static
 * text. A user close only hides the window, so the instance and its thread survive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>
    /// Fenêtre de discussion avec le technicien : fil des messages et champ de saisie.
    /// </summary>
    internal class FenetreDiscussion : FenetreK
    {
        readonly RichTextBox fil = new RichTextBox();
        readonly TextBox saisie = new TextBox();
        readonly Zone btEnvoyer;
        public string Tech = "";
        /// <summary>
        /// Raised after the local echo, always with trimmed, non-empty text.
        /// </summary>
        public event Action<string> Envoi;
        /// <summary>
        /// Ce qui est déjà dans le fil — pour que l’aperçu montre la conversation, pas une
        /// fenêtre vide.
        /// </summary>
        readonly List<string[]> apercu = new List<string[]>();

        public FenetreDiscussion() : base(380, 500)
        {
            Text = "Discussion — Zentatra";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;

            fil.ReadOnly = true; fil.BorderStyle = BorderStyle.None;
            fil.BackColor = Theme.Nuit; fil.ForeColor = Theme.Texte;
            fil.DetectUrls = true; fil.ScrollBars = RichTextBoxScrollBars.Vertical;
            saisie.BorderStyle = BorderStyle.None;
            saisie.BackColor = Theme.Ardoise; saisie.ForeColor = Theme.Texte;
            Assombrir(fil);
            Controls.Add(fil); Controls.Add(saisie);

            btEnvoyer = new Zone(null, "envoyer", GenreZone.Principal) { Info = "Envoyer (Entrée)" };
            zones.Add(btEnvoyer);
            btEnvoyer.Clic = () => Valider();
            // SuppressKeyPress keeps Enter from reaching the TextBox, so sending never inserts
            // anything into the input.
            saisie.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Valider(); } };
            // Only user closes are turned into Hide. Other close reasons close the form normally.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Natif.ExclureDeLaCapture(Handle);
            var tr = Screen.PrimaryScreen.WorkingArea;
            // The window sits in the bottom-right corner of the primary working area, S(16) in
            // from both edges.
            Location = new Point(tr.Right - Width - S(16), tr.Bottom - Height - S(16));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            saisie.Focus();
        }

        protected override void Placer()
        {
            float l = tailleLogique.Width, h = tailleLogique.Height;
            fil.Font = Theme.CorpsControle(14 * k);
            saisie.Font = Theme.CorpsControle(14 * k);
            // The thread runs from y = 80 to h - 84, above the input strip at h - 52, with the
            // send zone to its right.
            fil.Bounds = R(24, 80, l - 44, h - 80 - 84);
            saisie.Bounds = R(28, h - 52, l - 24 - 60 - 22, 24);
            btEnvoyer.R = new RectangleF(l - 16 - 48, h - 62, 48, 44);
        }

        void Valider()
        {
            string t = saisie.Text.Trim();
            // Whitespace-only input is ignored, and the box keeps its content.
            if (t.Length == 0) return;
            saisie.Clear();
            Ajouter("Vous", t, Theme.Orange);
            Envoi?.Invoke(t);
        }

        public void Ajouter(string qui, string s, Color couleur)
        {
            apercu.Add(new string[] { qui, s });
            // Placing the selection at the end makes the colour and font set next apply to the
            // appended text: a 12-size header with the uppercased sender and HH:mm, then a 14-size
            // body followed by a blank line.
            fil.SelectionStart = fil.TextLength;
            fil.SelectionColor = couleur;
            fil.SelectionFont = Theme.CorpsControle(12 * k);
            fil.AppendText(qui.ToUpperInvariant() + "  ·  " + DateTime.Now.ToString("HH:mm") + "\n");
            fil.SelectionColor = Theme.Texte;
            fil.SelectionFont = Theme.CorpsControle(14 * k);
            fil.AppendText(s + "\n\n");
            fil.ScrollToCaret();
        }

        /// <summary>
        /// Un message entrant sur une fenêtre cachée ne se voit pas : la fenêtre réapparaît et
        /// son titre clignote.
        /// </summary>
        public void Recu(string qui, string s)
        {
            Ajouter(qui, s, Theme.Signal);
            // Show comes before the flash, so a hidden window reappears before its title blinks.
            if (!Visible) Show();
            Natif.FlashWindow(Handle, true);
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            Theme.Icone(g, "discussion", new RectangleF(20, 22, 22, 22), Theme.Orange, 1.75f);
            using (var b = new SolidBrush(Theme.Texte))
                g.DrawString("Discussion", Theme.Quantico(18, true), b, 50, 18);
            Theme.Texte1(g, string.IsNullOrEmpty(Tech) ? "avec votre technicien VELDARA" : "avec " + Tech + " · technicien VELDARA", Theme.Corps(12),
                Theme.Texte2, new RectangleF(51, 42, l - 70, 18), StringAlignment.Near, StringAlignment.Near);
            Theme.Carte(g, new RectangleF(12, 68, l - 24, h - 68 - 76), 14);
            Theme.Remplir(g, new RectangleF(12, h - 62, l - 24 - 56, 44), 10, Theme.Ardoise);
            // The input border turns orange while saisie has focus and is faint white otherwise.
            Theme.Contour(g, new RectangleF(12, h - 62, l - 24 - 56, 44), 10,
                saisie.Focused ? Theme.Alpha(Theme.Orange, 0.7) : Color.FromArgb(30, 255, 255, 255), 1);
        }

        protected override void ApercuControles(Graphics g)
        {
            float y = 82;
            foreach (var m in apercu)
            {
                // Only the exact sender Vous, as written by Valider, is drawn orange. Every other
                // sender is drawn in Signal.
                bool v = m[0] == "Vous";
                using (var b = new SolidBrush(v ? Theme.Orange : Theme.Signal))
                    g.DrawString(m[0].ToUpperInvariant() + "  ·  14:32", Theme.Corps(12), b, 24, y);
                using (var b = new SolidBrush(Theme.Texte))
                    g.DrawString(m[1], Theme.Corps(14), b, new RectangleF(24, y + 18, 330, 60));
                // Each entry takes a fixed 64 units, and its body is clipped to 60 units high.
                y += 64;
            }
            using (var b = new SolidBrush(Theme.Texte3))
                g.DrawString("Écrire un message…", Theme.Corps(14), b, 28, tailleLogique.Height - 51);
        }
    }
}
