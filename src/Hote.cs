/*
 * The session host: joins the relay link (Connexion), the screen stream (Capture), the overlay
 * (Superposition), the emergency tools (Outils), the banner, the chat and the consent window. It
 * greets the relay, answers a technician's request after checking the password and, where asked,
 * the user's consent, then serves the session messages until Terminer, "fin" or a lost link.
 * Handlers run on Connexion's thread; window work is posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zentatra
{
    /// <summary>Hôte de session : relie le relais, la capture et les fenêtres du poste.</summary>
    internal class Hote
    {
        public readonly ApplicationContext Contexte;
        public Action<string, string> Notifier;
        public Action<string> EtatSession;

        readonly OptionsHote options;
        readonly Connexion cnx;
        readonly Capture capture;
        /// <summary>
        /// Created on the UI thread, so BeginInvoke on it runs window work there.
        /// </summary>
        readonly Control ui = new Control();
        readonly FenetrePrincipale fenetre;
        Bandeau bandeau;
        FenetreDiscussion discussion;
        Superposition superposition;
        volatile bool enSession;
        string tech = "";

        /// <summary>
        /// Keys and mouse buttons pressed by injected input and not yet released; Urgence lets
        /// them go. Buttons are kept as their DOWN flag, the UP flag being the next bit.
        /// </summary>
        static readonly HashSet<ushort> touchesTenues = new HashSet<ushort>();
        static readonly HashSet<uint> boutonsTenus = new HashSet<uint>();
        static readonly Dictionary<string, uint> Boutons = new Dictionary<string, uint>
        {
            { "gauche", Natif.MOUSEEVENTF_LEFTDOWN }, { "droit", Natif.MOUSEEVENTF_RIGHTDOWN }, { "milieu", Natif.MOUSEEVENTF_MIDDLEDOWN }
        };

        public Hote(string serveur, OptionsHote options)
        {
            this.options = options;
            ui.CreateControl();
            cnx = new Connexion(serveur, Bonjour);
            capture = new Capture(cnx);
            cnx.Message += Recevoir;
            cnx.EtatChange += ok =>
            {
                // A lost link ends the session; the QS window follows the link otherwise.
                if (!ok) Terminer();
                Ui(() => { if (fenetre != null && !enSession) fenetre.DefinirEtat(ok ? EtatQS.Pret : EtatQS.Connexion, null); });
            };
            if (options.Fenetre)
            {
                fenetre = new FenetrePrincipale { Id = options.Id, MotDePasse = options.MotDePasseActuel() };
                fenetre.NouveauMotDePasse += () => { options.RegenererMotDePasse(); fenetre.MotDePasse = options.MotDePasseActuel(); };
                // Closing the QS window ends the context, and so the program.
                Contexte = new ApplicationContext(fenetre);
            }
            else Contexte = new ApplicationContext();
            cnx.Demarrer();
        }

        Dictionary<string, object> Bonjour()
        {
            return Connexion.Msg("bonjour", "mode", options.Mode, "id", options.Id, "nom", options.Nom,
                "version", Config.Version, "utilisateur", options.Utilisateur?.Invoke());
        }

        /// <summary>"123456789" devient "123 456 789" ; toute autre longueur reste telle quelle.</summary>
        public static string FormaterId(string id)
        {
            return id != null && id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;
        }

        void Ui(Action a)
        {
            if (ui.InvokeRequired) ui.BeginInvoke(a); else a();
        }

        /// <summary>
        /// Window work for the open session only: a message queued before the session ended does
        /// nothing afterwards.
        /// </summary>
        void Session(Action a)
        {
            Ui(() => { if (enSession) a(); });
        }

        void Recevoir(Dictionary<string, object> m)
        {
            string t = Connexion.Texte(m, "t");
            if (t == "demande") { Demande(m); return; }
            // Everything below a request needs an open session.
            if (!enSession) return;
            switch (t)
            {
                case "ack": capture.Ack(); break;
                case "qualite":
                    if (m.ContainsKey("mode")) capture.Qualite(Connexion.Texte(m, "mode"), (int)Connexion.Nombre(m, "fps", 0));
                    else capture.QualiteV1(Connexion.Texte(m, "q"));
                    break;
                case "ecrans": EnvoyerEcrans(); break;
                case "ecran":
                    capture.ChoisirEcran((int)Connexion.Nombre(m, "i", -1));
                    EnvoyerEcrans();
                    // The overlay moves with the captured zone.
                    Session(() => { if (superposition != null) Couche(); });
                    break;
                case "souris": Souris(m); break;
                case "clavier": Clavier((ushort)Connexion.Nombre(m, "vk", 0), Connexion.Booleen(m, "bas")); break;
                case "laser": Session(() => Couche().Laser(Connexion.Nombre(m, "x", 0), Connexion.Nombre(m, "y", 0))); break;
                case "laser-fin": Session(() => { if (superposition != null) superposition.LaserFin(); }); break;
                case "dessin":
                    object pts;
                    m.TryGetValue("pts", out pts);
                    Session(() => Couche().Dessin(Connexion.Texte(m, "id"), pts as System.Collections.IEnumerable ?? new object[0],
                        Connexion.Texte(m, "couleur"), Connexion.Nombre(m, "epaisseur", 3)));
                    break;
                case "effacer": Session(() => { if (superposition != null) superposition.Effacer(); }); break;
                case "discussion": Session(() => discussion.Recu(tech, Connexion.Texte(m, "s") ?? "")); break;
                case "fichier":
                    string chemin = Fichiers.Enregistrer(Connexion.Texte(m, "nom"), Convert.FromBase64String(Connexion.Texte(m, "donnees") ?? ""));
                    Session(() => { bandeau.DernierFichier = chemin; bandeau.Afficher("Fichier reçu : " + Path.GetFileName(chemin)); });
                    break;
                case "action":
                    string quoi = Connexion.Texte(m, "quoi");
                    Outils.Executer(quoi, options.Mode == "agent", (ok, raison, info) =>
                        cnx.EnvoyerJson(Connexion.Msg("action", "quoi", quoi, "ok", ok, "raison", raison, "info", info)));
                    break;
                case "processus": cnx.EnvoyerJson(Connexion.Msg("processus", "liste", Outils.ListeProcessus())); break;
                case "tuer":
                    int pid = (int)Connexion.Nombre(m, "pid", 0);
                    cnx.EnvoyerJson(Connexion.Msg("tuer", "pid", pid, "raison", Outils.Tuer(pid)));
                    break;
                case "sas": Agent.DemanderSas(); break;
                case "redemarrer": Agent.Redemarrer(); break;
                case "confidentialite": Session(() => { bandeau.Confidentialite = Connexion.Booleen(m, "actif"); bandeau.Maj(); }); break;
                case "fin": Terminer(); break;
            }
        }

        // Demande d'un technicien : mot de passe, puis accord de l'utilisateur si demandé.
        void Demande(Dictionary<string, object> m)
        {
            string demandeur = Connexion.Texte(m, "tech") ?? "";
            string raison = null;
            // One session at a time: the open one goes on unchanged.
            if (enSession) raison = "Une session est déjà en cours sur ce poste.";
            else if (!options.VerifierMdp(Connexion.Texte(m, "mdp"))) raison = "Mot de passe incorrect.";
            else if (options.AccordRequis != null && options.AccordRequis())
            {
                bool accepte = false, expire = false;
                // Blocks this thread until the user answers or the 30 s run out.
                ui.Invoke((Action)(() =>
                {
                    using (FenetreAccord f = new FenetreAccord(demandeur)) { f.ShowDialog(); accepte = f.Accepte; expire = f.Expire; }
                }));
                if (!accepte) raison = expire ? "L’utilisateur n’a pas répondu à temps." : "L’utilisateur a refusé l’accès.";
            }
            cnx.EnvoyerJson(raison == null ? Connexion.Msg("demande", "ok", true) : Connexion.Msg("demande", "ok", false, "raison", raison));
            if (raison == null) Ouvrir(demandeur);
        }

        void Ouvrir(string demandeur)
        {
            tech = demandeur;
            enSession = true;
            capture.Demarrer();
            EnvoyerEcrans();
            Session(() =>
            {
                bandeau = new Bandeau { Tech = tech, Debut = DateTime.Now };
                bandeau.Discussion += () => discussion.Show();
                bandeau.EnvoyerFichier += EnvoyerFichier;
                bandeau.Terminer += () => { cnx.EnvoyerJson(Connexion.Msg("fin")); Terminer(); };
                bandeau.Show();
                discussion = new FenetreDiscussion { Tech = tech };
                discussion.Envoi += s => cnx.EnvoyerJson(Connexion.Msg("discussion", "s", s));
                if (fenetre != null) { fenetre.Tech = tech; fenetre.DebutSession = DateTime.Now; fenetre.DefinirEtat(EtatQS.Session, null); }
                EtatSession?.Invoke("Session en cours avec " + tech);
                Notifier?.Invoke("Session ouverte", tech + " est connecté à ce poste.");
            });
        }

        void Terminer()
        {
            if (!enSession) return;
            enSession = false;
            capture.Arreter();
            Urgence();
            // QS : nouveau mot de passe après chaque session (l'ancien est refusé dès maintenant).
            options.RegenererMotDePasse?.Invoke();
            Ui(() =>
            {
                if (bandeau != null) { bandeau.Close(); bandeau = null; }
                if (superposition != null) { superposition.Dispose(); superposition = null; }
                if (discussion != null) { discussion.Dispose(); discussion = null; }
                if (fenetre != null) { fenetre.MotDePasse = options.MotDePasseActuel(); fenetre.DefinirEtat(cnx.Connecte ? EtatQS.Pret : EtatQS.Connexion, null); }
                EtatSession?.Invoke("Aucune session en cours");
                Notifier?.Invoke("Session terminée", "Le technicien n’a plus accès à ce poste.");
            });
        }

        void EnvoyerEcrans()
        {
            cnx.EnvoyerJson(Connexion.Msg("ecrans", "liste", capture.ListeEcrans(), "actuel", capture.EcranActuel));
        }

        /// <summary>
        /// The overlay is made on Capture.Zone when first needed, and made again when the zone
        /// has changed.
        /// </summary>
        Superposition Couche()
        {
            if (superposition != null && superposition.Zone == capture.Zone) return superposition;
            if (superposition != null) superposition.Dispose();
            superposition = new Superposition(capture.Zone);
            superposition.Montrer();
            return superposition;
        }

        void EnvoyerFichier()
        {
            using (OpenFileDialog d = new OpenFileDialog { Title = "Envoyer un fichier au technicien" })
            {
                if (d.ShowDialog() != DialogResult.OK || bandeau == null) return;
                string nom = Path.GetFileName(d.FileName);
                // A file too large for one message fails here and is reported on the banner.
                try { cnx.EnvoyerJson(Connexion.Msg("fichier", "nom", nom, "donnees", Fichiers.Lire(d.FileName))); bandeau.Afficher("Fichier envoyé : " + nom); }
                catch (Exception ex) { bandeau.Afficher("Envoi impossible : " + ex.Message); }
            }
        }

        // ---- entrée à distance ----

        void Souris(Dictionary<string, object> m)
        {
            // x and y are fractions of the captured zone; SendInput wants 0..65535 over the
            // virtual screen.
            Rectangle z = capture.Zone, v = SystemInformation.VirtualScreen;
            double x = z.X + Math.Max(0, Math.Min(1, Connexion.Nombre(m, "x", 0))) * (z.Width - 1);
            double y = z.Y + Math.Max(0, Math.Min(1, Connexion.Nombre(m, "y", 0))) * (z.Height - 1);
            Natif.MOUSEINPUT mi = new Natif.MOUSEINPUT
            {
                dx = (int)Math.Round((x - v.X) * 65535 / Math.Max(1, v.Width - 1)),
                dy = (int)Math.Round((y - v.Y) * 65535 / Math.Max(1, v.Height - 1)),
                dwFlags = Natif.MOUSEEVENTF_MOVE | Natif.MOUSEEVENTF_ABSOLUTE | Natif.MOUSEEVENTF_VIRTUALDESK
            };
            uint bouton;
            if (Boutons.TryGetValue(Connexion.Texte(m, "bouton") ?? "", out bouton))
            {
                bool bas = Connexion.Booleen(m, "bas");
                mi.dwFlags |= bas ? bouton : bouton << 1;
                lock (boutonsTenus) { if (bas) boutonsTenus.Add(bouton); else boutonsTenus.Remove(bouton); }
            }
            if (m.ContainsKey("molette")) { mi.dwFlags |= Natif.MOUSEEVENTF_WHEEL; mi.mouseData = unchecked((uint)(int)Connexion.Nombre(m, "molette", 0)); }
            Injecter(new Natif.INPUT { type = Natif.INPUT_MOUSE, u = new Natif.INPUTUNION { mi = mi } });
        }

        static void Clavier(ushort vk, bool bas)
        {
            lock (touchesTenues) { if (bas) touchesTenues.Add(vk); else touchesTenues.Remove(vk); }
            Injecter(new Natif.INPUT { type = Natif.INPUT_KEYBOARD, u = new Natif.INPUTUNION { ki = new Natif.KEYBDINPUT { wVk = vk, dwFlags = bas ? 0 : Natif.KEYEVENTF_KEYUP } } });
        }

        static void Injecter(Natif.INPUT entree)
        {
            // Input goes to the desktop that has it now (secure desktop included, in agent mode).
            Bureau.Suivre();
            Natif.SendInput(1, new[] { entree }, Marshal.SizeOf(typeof(Natif.INPUT)));
        }

        /// <summary>
        /// Lâche tout ce que la session tient sur le poste : touches et boutons encore enfoncés.
        /// Called at session end, on exit and on unhandled exceptions; it never throws.
        /// </summary>
        public static void Urgence()
        {
            try
            {
                ushort[] touches;
                lock (touchesTenues) { touches = new ushort[touchesTenues.Count]; touchesTenues.CopyTo(touches); }
                foreach (ushort vk in touches) Clavier(vk, false);
                uint[] boutons;
                lock (boutonsTenus) { boutons = new uint[boutonsTenus.Count]; boutonsTenus.CopyTo(boutons); boutonsTenus.Clear(); }
                foreach (uint b in boutons)
                    Injecter(new Natif.INPUT { type = Natif.INPUT_MOUSE, u = new Natif.INPUTUNION { mi = new Natif.MOUSEINPUT { dwFlags = b << 1 } } });
            }
            catch { }
        }
    }
}
