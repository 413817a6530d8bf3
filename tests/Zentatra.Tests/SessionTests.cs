// Jobs 5a, 5f, 5k, 5l, 5m and 6 in this process: the host's windows, driven from a script thread
// while the test thread runs the message loop, as Programme does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Zentatra.Tests
{
    public class SessionTests : SansConfigResiduelle
    {
        /// <summary>Runs the script beside the UI loop; the loop ends with the script.</summary>
        static void PendantBoucle(Func<int> boucle, Action script, Action fin)
        {
            // Holds an exception from the script so it can be rethrown on the test thread once the
            // loop has ended.
            Exception erreur = null;
            Thread t = new Thread(() =>
            {
                try { script(); }
                catch (Exception e) { erreur = e; }
                finally { fin(); }
            });
            t.Start();
            // The UI loop runs on the test thread and must return 0. It can end only because fin
            // runs in the script's finally, whether or not the script failed.
            Assert.Equal(0, boucle());
            t.Join();
            // ExceptionDispatchInfo rethrows with the script's original stack trace.
            if (erreur != null) ExceptionDispatchInfo.Capture(erreur).Throw();
        }

        /// <summary>
        /// Runs the function on the control's UI thread through Invoke and returns its result to
        /// the script thread.
        /// </summary>
        static T Sur<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }
        static void Sur(Control c, Action a) { c.Invoke(a); }

        /// <summary>Waits from the script thread for an open form of that type.</summary>
        static T Trouver<T>(Control ui = null) where T : Form
        {
            T f = null;
            // Retries until a form of type T exists and is visible. An InvalidOperationException
            // from Invoke on a form whose handle is not ready counts as not found yet.
            Aide.Attendre(() =>
            {
                // Without a control of the UI thread, the list is read from here until the form shows.
                try { f = ui == null ? Aide.Fenetre<T>() : Sur(ui, () => Aide.Fenetre<T>()); return f != null && Sur(f, () => f.Visible); }
                catch (InvalidOperationException) { return false; }
            }, quoi: typeof(T).Name);
            return f;
        }

        /// <summary>The agent host as Programme.LancerHoteAgent builds it, with consent asked.</summary>
        static void AvecHote(Action<Hote, Control, Relais> script, List<string> etats = null)
        {
            // The relay is disposed only after the UI loop and the script have both ended.
            using (Relais r = new Relais())
            {
                // Verifier, Accord and Nom of this written config are what the host calls for
                // password, consent and name.
                ConfigAgent config = Aide.EcrireConfig(r.Url, true);
                Hote h = new Hote(r.Url, new OptionsHote
                {
                    Mode = "agent", Id = Agent.CalculerId(), Fenetre = false, Nom = config.Nom,
                    VerifierMdp = config.Verifier, AccordRequis = () => config.Accord,
                });
                // EtatSession receives each session status text. The list is filled only when a
                // caller passes one.
                if (etats != null) h.EtatSession = etats.Add;
                // The host's private control "ui" is the handle the script uses to reach the UI
                // thread.
                Control ui = Aide.Champ<Control>(h, "ui");
                // The script waits for the greeting before acting. fin posts ExitThread with
                // BeginInvoke, so the script thread does not wait on the loop it is ending.
                PendantBoucle(() => { Application.Run(h.Contexte); return 0; },
                    () => { r.Attendre("\"t\":\"bonjour\""); script(h, ui, r); },
                    () => ui.BeginInvoke((Action)h.Contexte.ExitThread));
            }
        }

        /// <summary>
        /// Always sends the valid password, so the outcome rests on consent alone.
        /// </summary>
        static void Demander(Relais r) { r.Envoyer("{\"t\":\"demande\",\"tech\":\"Alice Martin\",\"mdp\":\"" + Aide.Mdp + "\"}"); }

        /// <summary>
        /// Requests a session, presses accept in the consent window on the UI thread, and waits for
        /// the relay to see ok:true.
        /// </summary>
        static void OuvrirAvecAccord(Control ui, Relais r)
        {
            Demander(r);
            FenetreAccord f = Trouver<FenetreAccord>(ui);
            Sur(ui, () => Aide.Cliquer(f, "Autoriser l’accès"));
            r.Attendre("\"ok\":true");
        }

        [Fact]
        public void Accord_de_l_utilisateur_autorise_refuse_ou_expire()
        {
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                r.Attendre("relais: image n=1 ");
                r.Envoyer("{\"t\":\"fin\"}");
                // The banner closing marks the end of the session.
                Aide.Attendre(() => Sur(ui, () => Aide.Fenetre<Bandeau>()) == null, quoi: "fin");

                int n = r.Lignes.Length;
                Demander(r);
                FenetreAccord f = Trouver<FenetreAccord>(ui);
                Sur(ui, () => Aide.Cliquer(f, "Refuser"));
                // Refusing consent answers the technician with a refusal.
                Assert.Contains("refusé", r.Attendre("\"ok\":false", apres: n));

                n = r.Lignes.Length;
                Demander(r);
                Trouver<FenetreAccord>(ui);
                // Left unanswered, the window times out. The wait allows FenetreAccord.DUREE plus
                // 5 s before the "no answer" refusal must arrive.
                Assert.Contains("pas répondu", r.Attendre("\"ok\":false", FenetreAccord.DUREE + 5000, n));
                // No banner appears after a refusal by timeout.
                Assert.Null(Sur(ui, () => Aide.Fenetre<Bandeau>()));
            });
        }

        [Fact]
        public void Seconde_demande_pendant_la_session_refusee_et_rien_ne_reste_apres_la_fin()
        {
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                int n = r.Lignes.Length;
                // A second request while a session is open.
                r.Envoyer("{\"t\":\"demande\",\"tech\":\"Zoé\",\"mdp\":\"" + Aide.Mdp + "\"}");
                // A consent window opened by mistake answers within its 30 s, so a failure cannot hang the loop.
                Assert.Contains("déjà en cours", r.Attendre("\"t\":\"demande\",\"ok\":false", FenetreAccord.DUREE + 5000, n));
                r.Envoyer("{\"t\":\"fin\"}");
                Aide.Attendre(() => Sur(ui, () => Aide.Fenetre<Bandeau>()) == null, quoi: "fin");
                // Checked on the UI thread, since OpenForms belongs to it. No visible window may
                // remain after the end.
                Sur(ui, () => Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible));
            });
        }

        [Fact]
        public void Discussion_part_du_bandeau_et_revient_sur_un_message()
        {
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                Bandeau b = Trouver<Bandeau>(ui);
                Sur(ui, () => Aide.Cliquer(b, "Discussion"));
                FenetreDiscussion d = Trouver<FenetreDiscussion>(ui);
                // The spaces around the typed text are trimmed before sending, as the relay line
                // shows.
                Sur(ui, () => { Aide.Champ<TextBox>(d, "saisie").Text = "  Bonjour  "; Aide.Cliquer(d, "envoyer"); });
                r.Attendre("\"t\":\"discussion\",\"s\":\"Bonjour\"");

                // Hidden first, so that the incoming message must bring the window back.
                Sur(ui, () => d.Hide());
                r.Envoyer("{\"t\":\"discussion\",\"s\":\"Je regarde votre écran.\"}");
                Aide.Attendre(() => Sur(ui, () => d.Visible), quoi: "discussion réaffichée");
                Assert.Contains("Je regarde votre écran.", Sur(ui, () => Aide.Champ<RichTextBox>(d, "fil").Text));
            });
        }

        [Fact]
        public void Fichier_recu_et_confidentialite_s_affichent_sur_le_bandeau()
        {
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                Bandeau b = Trouver<Bandeau>(ui);
                // Received files are redirected to a temp folder. The setting is put back to null
                // at the end.
                Fichiers.DossierPersonnalise = Aide.DossierTemp();
                r.Envoyer("{\"t\":\"fichier\",\"nom\":\"rapport.txt\",\"donnees\":\"QQ==\"}");
                r.Envoyer("{\"t\":\"confidentialite\",\"actif\":true}");
                Aide.Attendre(() => Sur(ui, () => b.Confidentialite), quoi: "confidentialité");
                // The banner keeps the full path of the last received file.
                Assert.Equal(System.IO.Path.Combine(Fichiers.DossierPersonnalise, "rapport.txt"), Sur(ui, () => b.DernierFichier));
                Fichiers.DossierPersonnalise = null;
            });
        }

        [Fact]
        public void Fichier_choisi_au_bandeau_part_vers_le_technicien()
        {
            string chemin = System.IO.Path.Combine(Aide.DossierTemp(), "journal.txt");
            System.IO.File.WriteAllText(chemin, "Bonjour");
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                Bandeau b = Trouver<Bandeau>(ui);
                // Mono's file dialog: the name is typed in and Open pressed, as the user would.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    // The dialog's form is found by its type name, DialogForm, and must be
                    // visible.
                    Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible);
                    if (d == null) return;
                    t.Stop();
                    const BindingFlags prive = BindingFlags.NonPublic | BindingFlags.Instance;
                    // The private fields "owner", "fileNameComboBox" and "openSaveButton" are read
                    // through reflection to fill in the path and press the button.
                    object dialogue = d.GetType().GetField("owner", prive).GetValue(d);
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", prive).GetValue(dialogue)).Text = chemin;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", prive).GetValue(dialogue)).PerformClick();
                };
                // The timer is started before the click, because the file dialog runs its own
                // modal loop, inside which the timer keeps ticking.
                Sur(ui, () => { t.Start(); Aide.Cliquer(b, "envoyer"); });
                r.Attendre("\"t\":\"fichier\",\"nom\":\"journal.txt\",\"donnees\":7");
                r.Attendre("relais: fichier reçu");
                // The relay stores files it receives in the "fichiers" folder under its own
                // directory.
                Assert.Equal("Bonjour", System.IO.File.ReadAllText(System.IO.Path.Combine(r.Dossier, "fichiers", "journal.txt")));
            });
        }

        [Fact]
        public void Terminer_au_bandeau_previent_le_relais_et_range_tout()
        {
            // Filled through EtatSession and checked after the loop has ended.
            List<string> etats = new List<string>();
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                Bandeau b = Trouver<Bandeau>(ui);
                Sur(ui, () => Aide.Cliquer(b, "Discussion"));
                Trouver<FenetreDiscussion>(ui);
                r.Envoyer("{\"t\":\"laser\",\"x\":0.5,\"y\":0.5}");
                // The laser brings up the overlay, so Terminer has several windows to close.
                Trouver<Superposition>(ui);
                Sur(ui, () => Aide.Cliquer(b, "Terminer"));
                // Terminer sends fin to the relay.
                r.Attendre("\"t\":\"fin\"");
                Sur(ui, () => Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible));
                // A packet already in flight may still land; none follows it.
                Thread.Sleep(1000);
                int n = r.Lignes.Length;
                Thread.Sleep(1000);
                Assert.DoesNotContain(r.Lignes.Skip(n), l => l.Contains("relais: image"));
            }, etats);
            // Exactly two status changes: the session starting, then no session.
            Assert.Equal(new[] { "Session en cours avec Alice Martin", "Aucune session en cours" }, etats);
        }

        [Fact]
        public void Urgence_lache_touches_et_boutons_tenus()
        {
            AvecHote((h, ui, r) =>
            {
                OuvrirAvecAccord(ui, r);
                string journal = Aide.JournalNatif(() =>
                {
                    // vk 91 appears in hex as 0x5b.
                    r.Envoyer("{\"t\":\"clavier\",\"vk\":91,\"bas\":true}");
                    r.Envoyer("{\"t\":\"souris\",\"x\":0.5,\"y\":0.5,\"bouton\":\"droit\",\"bas\":true}");
                    Thread.Sleep(1500);
                    // Called twice. The second call finds nothing held, so each release line
                    // appears only once.
                    Hote.Urgence();
                    Hote.Urgence();
                });
                Assert.Contains("key vk=0x5b flags=0x0", journal);
                Assert.Single(journal.Split('\n'), l => l.Contains("key vk=0x5b flags=0x2"));
                // The right button release is logged with flags 0x10.
                Assert.Single(journal.Split('\n'), l => l.Contains("flags=0x10"));
            });
        }

        [Fact]
        public void QS_affiche_l_etat_du_lien_et_change_de_mot_de_passe_apres_la_session()
        {
            using (Relais r = new Relais())
            {
                Type programme = typeof(Hote).Assembly.GetType("Zentatra.Programme");
                FenetrePrincipale f = null;
                // MainAgent with /qs runs its own UI loop on this thread. fin closes the main
                // window to end it.
                PendantBoucle(() => (int)Aide.Appeler(programme, "MainAgent", new object[] { new[] { "/qs", "/serveur:" + r.Url } }), () =>
                {
                    Assert.Contains("\"mode\":\"qs\"", r.Attendre("\"t\":\"bonjour\""));
                    f = Trouver<FenetrePrincipale>();
                    // The state is read from the private field "etat" on the form's thread.
                    Aide.Attendre(() => Sur(f, () => Aide.Champ<EtatQS>(f, "etat")) == EtatQS.Pret, quoi: "Prêt");
                    string ancien = Sur(f, () => f.MotDePasse);
                    // The generated password is 8 characters long.
                    Assert.Equal(8, ancien.Length);
                    // The window shows the computed machine id in its formatted form.
                    Assert.Equal(Hote.FormaterId(Agent.CalculerId()), Sur(f, () => f.Id));

                    r.Envoyer("{\"t\":\"demande\",\"tech\":\"Bob\",\"mdp\":\"" + ancien + "\"}");
                    r.Attendre("\"ok\":true");
                    Aide.Attendre(() => Sur(f, () => Aide.Champ<EtatQS>(f, "etat")) == EtatQS.Session, quoi: "Session");
                    Assert.Equal("Bob", Sur(f, () => f.Tech));
                    r.Envoyer("{\"t\":\"fin\"}");
                    Aide.Attendre(() => Sur(f, () => Aide.Champ<EtatQS>(f, "etat")) == EtatQS.Pret, quoi: "Prêt après la session");
                    // Ending the session sets a new password, so the old one cannot be reused.
                    string nouveau = Sur(f, () => f.MotDePasse);
                    Assert.NotEqual(ancien, nouveau);

                    int n = r.Lignes.Length;
                    r.Envoyer("{\"t\":\"demande\",\"tech\":\"Bob\",\"mdp\":\"" + ancien + "\"}");
                    // The old password is now refused.
                    Assert.Contains("Mot de passe incorrect", r.Attendre("\"t\":\"demande\"", apres: n));
                    Sur(f, () => Aide.Cliquer(f, "rafraichir"));
                    // Pressing rafraichir replaces the password once more.
                    Assert.NotEqual(nouveau, Sur(f, () => f.MotDePasse));
                }, () => { if (f != null) f.BeginInvoke((Action)f.Close); });
            }
        }
    }
}
