// Jobs 1 and 7, and what the windows rest on: zone hit-testing, keyboard focus, Tween.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Zentatra.Tests
{
    public class FenetresTests : SansConfigResiduelle
    {
        static string Message(FenetreInstallation f) { return Aide.Champ<string>(f, "message"); }

        /// <summary>Agent.Installer copies beside the current folder under Mono, so it runs in a scratch one.</summary>
        static void DansDossierTemp(Action a)
        {
            string avant = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Aide.DossierTemp();
            try { a(); } finally { Environment.CurrentDirectory = avant; }
        }

        [Fact]
        public void Installateur_verifie_le_mot_de_passe_puis_montre_le_resultat_d_Installer()
        {
            DansDossierTemp(() =>
            {
                using (FenetreInstallation f = new FenetreInstallation())
                {
                    f.Show();
                    TextBox mdp1 = Aide.Champ<TextBox>(f, "mdp1"), mdp2 = Aide.Champ<TextBox>(f, "mdp2");
                    mdp1.Text = "court";
                    Aide.Cliquer(f, "Installer l’agent");
                    Assert.Equal("Le mot de passe doit faire au moins 10 caractères.", Message(f));
                    mdp1.Text = "motdepasse-long"; mdp2.Text = "motdepasse-autre";
                    Aide.Cliquer(f, "Installer l’agent");
                    Assert.Equal("Les deux mots de passe ne sont pas identiques.", Message(f));
                    mdp2.Text = "motdepasse-long";
                    Aide.Cliquer(f, "Installer l’agent");
                    // Agent.Installer's own error (the ACL Mono lacks); the fields stay filled.
                    Assert.StartsWith("Échec : ", Message(f));
                    Assert.Equal("motdepasse-long", mdp1.Text);
                    Assert.True(Aide.Champ<Zone>(f, "btInstaller").Actif);
                }
            });
        }

        [Fact]
        public void Reglages_gardent_le_mot_de_passe_vide_et_desinstallent_apres_confirmation()
        {
            DansDossierTemp(() =>
            {
                Aide.EcrireConfig("ws://127.0.0.1:9/ws");
                FenetreInstallation f = new FenetreInstallation(true, "123456789", new ConfigAgent { Nom = "Accueil", Accord = true });
                f.Show();
                Assert.Equal("Accueil", Aide.Champ<TextBox>(f, "nom").Text);
                Aide.Cliquer(f, "Enregistrer les réglages");
                Assert.StartsWith("Échec : ", Message(f));

                List<string> titres = new List<string>();
                Aide.QuandOuvert<FenetreDialogue>(d =>
                {
                    titres.Add(Aide.Champ<string>(d, "titre"));
                    Aide.QuandOuvert<FenetreDialogue>(fin => { titres.Add(Aide.Champ<string>(fin, "titre")); Aide.Cliquer(fin, "OK"); });
                    Aide.Cliquer(d, "Désinstaller");
                });
                string journal = Aide.JournalNatif(() => Aide.Cliquer(f, "Désinstaller"));
                Assert.Equal(new[] { "Désinstaller l’agent Zentatra ?", "Agent désinstallé" }, titres);
                Assert.Contains("win32: DeleteService", journal);
                Assert.Null(ConfigAgent.Charger());
                Assert.True(f.IsDisposed);
            });
        }

        [Fact]
        public void Apercu_rend_l_etat_de_la_fenetre_a_l_echelle()
        {
            using (FenetreDialogue f = new FenetreDialogue("Titre", "Texte", "OK", null, "coche", Theme.Signal))
            {
                f.Show();
                using (Bitmap b = f.Apercu(2f))
                {
                    Assert.Equal(new Size(960, 520), b.Size);
                    // The OK brick (306,196 150x44) is orange; the background is dark.
                    Color ok = b.GetPixel(2 * 330, 2 * 205), fond = b.GetPixel(2 * 200, 2 * 230);
                    Assert.True(ok.R > 200 && ok.G < 160 && ok.B < 120, ok.ToString());
                    Assert.True(fond.R < 60 && fond.G < 60, fond.ToString());
                }
                // The window on screen keeps its own scale: its pixel 330,205 is still on OK.
                Souris(f, "OnMouseDown", 330, 205); Souris(f, "OnMouseUp", 330, 205);
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
        }

        static FenetreDialogue Dialogue() { return new FenetreDialogue("Titre", "Texte", "OK", "Annuler", null, Theme.Orange); }

        static void Touche(FenetreK f, Keys k)
        {
            typeof(FenetreK).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { k });
        }

        static void Souris(FenetreK f, string quoi, float x, float y)
        {
            typeof(Control).GetMethod(quoi, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0) });
        }

        [Fact]
        public void Zones_cliquees_seulement_relachees_dessus_et_actives()
        {
            using (FenetreDialogue f = Dialogue())
            {
                f.Show();
                // Pressed on OK, released on Annuler: nothing.
                Souris(f, "OnMouseDown", 380, 218); Souris(f, "OnMouseUp", 236, 218);
                Assert.Equal(DialogResult.None, f.DialogResult);
                // An inactive zone does not take the click; an active one does.
                Aide.Champ<Zone>(f, "btAnnuler").Actif = false;
                Aide.Cliquer(f, 236, 218);
                Assert.Equal(DialogResult.None, f.DialogResult);
                Aide.Cliquer(f, 380, 218);
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
        }

        [Fact]
        public void Tab_fait_tourner_le_focus_et_Entree_declenche_la_zone()
        {
            using (FenetreDialogue f = Dialogue())
            {
                f.Show();
                Zone ok = Aide.Champ<Zone>(f, "btOk"), annuler = Aide.Champ<Zone>(f, "btAnnuler");
                Assert.True(ok.Focus);
                Touche(f, Keys.Tab);
                Assert.True(annuler.Focus && !ok.Focus);
                Touche(f, Keys.Tab | Keys.Shift);
                Touche(f, Keys.Tab | Keys.Shift);
                Assert.True(annuler.Focus);
                Touche(f, Keys.Enter);
                Assert.Equal(DialogResult.Cancel, f.DialogResult);
            }
            using (FenetreDialogue f = Dialogue())
            {
                f.Show();
                Touche(f, Keys.Escape);
                Assert.Equal(DialogResult.Cancel, f.DialogResult);
            }
        }

        [Fact]
        public void Tween_avance_sans_saut_et_se_fige_sur_demande()
        {
            Tween t = new Tween(0);
            t.Aller(10, 300);
            Thread.Sleep(100);
            double milieu = t.V;
            Assert.InRange(milieu, 0.01, 9.99);
            // Retargeting starts from the current value, not the old target.
            t.Aller(0, 300);
            Assert.InRange(t.V, milieu * 0.8, milieu * 1.2);
            Thread.Sleep(350);
            Assert.Equal(0, t.V);
            Assert.False(t.EnCours);

            Anim.Figer = true;
            try { t.Aller(5, 1000); Assert.Equal(5, t.V); Assert.False(t.EnCours); }
            finally { Anim.Figer = false; }
        }
    }
}
