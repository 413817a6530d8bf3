// Job 5: "/hote" run as the service starts it, against stubs/relais, with agent.json as the install writes it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Zentatra.Tests
{
    /// <summary>The relay, the agent process and what the Windows stand-in logged on its stderr.</summary>
    sealed class AgentHote : IDisposable
    {
        /// <summary>
        /// Fake relay the agent connects to. Tests read what it logged through Lignes and push
        /// messages to the agent with Envoyer.
        /// </summary>
        public readonly Relais Relais = new Relais();
        public readonly Process Agent;
        /// <summary>
        /// Working directory given to the agent process. Received files are looked up below it, in
        /// the folder named by Agent.DossierFichiers.
        /// </summary>
        public readonly string Dossier = Aide.DossierTemp();
        /// <summary>
        /// Filled by the stderr callback on a reader thread, so every read and write takes the lock
        /// on the list.
        /// </summary>
        readonly List<string> journal = new List<string>();

        /// <summary>
        /// The config must point at the relay before the process starts. The constructor returns
        /// only after the agent has greeted the relay, so each test begins with a connected agent
        /// that has no session yet.
        /// </summary>
        public AgentHote()
        {
            Aide.EcrireConfig(Relais.Url);
            Agent = Aide.Demarrer("/hote", Dossier);
            // A null Data marks the end of the stream and adds nothing.
            Agent.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (journal) journal.Add(e.Data); };
            Agent.BeginErrorReadLine();
            Relais.Attendre("\"t\":\"bonjour\"");
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the reader thread
        /// keeps appending.
        /// </summary>
        public string[] Journal { get { lock (journal) return journal.ToArray(); } }

        /// <summary>
        /// Polls the stderr snapshot until a line contains the fragment and returns the first such
        /// line. The fragment is passed to Aide.Attendre as the label for a timeout.
        /// </summary>
        public string AttendreJournal(string fragment, int ms = 10000)
        {
            string l = null;
            // The assignment inside the predicate keeps the matching line for the return value.
            Aide.Attendre(() => (l = Journal.FirstOrDefault(x => x.Contains(fragment))) != null, ms, fragment);
            return l;
        }

        /// <summary>
        /// Opens a session with the valid password. It then waits for the first image packet, so
        /// callers start with capture already running.
        /// </summary>
        public void Ouvrir()
        {
            Relais.Envoyer("{\"t\":\"demande\",\"tech\":\"Alice Martin\",\"mdp\":\"" + Aide.Mdp + "\"}");
            Relais.Attendre("\"t\":\"demande\",\"ok\":true");
            Relais.Attendre("relais: image n=1 ");
        }

        /// <summary>
        /// Kill can throw if the process has already ended. That is swallowed so the relay is still
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            try { Agent.Kill(); } catch { }
            Relais.Dispose();
        }
    }

    public class HoteTests : SansConfigResiduelle
    {
        [Fact]
        public void Salue_le_relais_et_n_ouvre_la_session_que_sur_le_bon_mot_de_passe()
        {
            using (AgentHote a = new AgentHote())
            {
                // The greeting was already seen in the constructor. Attendre returns that line
                // again, so its fields can be checked.
                string bonjour = a.Relais.Attendre("\"t\":\"bonjour\"");
                Assert.Contains("\"mode\":\"agent\"", bonjour);
                Assert.Contains("\"id\":\"" + Agent.CalculerId() + "\"", bonjour);
                Assert.Contains("\"nom\":\"Poste test\"", bonjour);
                Assert.Contains("\"version\":\"" + Config.Version + "\"", bonjour);

                a.Relais.Envoyer("{\"t\":\"demande\",\"tech\":\"Alice\",\"mdp\":\"mauvais-mot\"}");
                Assert.Contains("Mot de passe incorrect", a.Relais.Attendre("\"ok\":false"));
                // No session: its messages are ignored and no screen is sent.
                a.Relais.Envoyer("{\"t\":\"clavier\",\"vk\":65,\"bas\":true}");
                a.Relais.Envoyer("{\"t\":\"ecrans\"}");
                // A fixed wait, because the check is that nothing arrives.
                Thread.Sleep(1500);
                Assert.DoesNotContain(a.Relais.Lignes, l => l.Contains("relais: image") || l.Contains("\"t\":\"ecrans\""));
                // No SendInput line on stderr shows the keyboard message was not injected.
                Assert.DoesNotContain(a.Journal, l => l.Contains("SendInput"));

                a.Ouvrir();
                // Once the session is open, the agent sends the screen list unasked, with screen 0
                // current.
                Assert.Contains("\"actuel\":0", a.Relais.Attendre("\"t\":\"ecrans\""));
            }
        }

        [Fact]
        public void Capture_commence_par_une_trame_complete_puis_suit_les_accuses_et_la_qualite()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                // The first packet of a session is a full frame at the 1280x800 capture size.
                Assert.Contains("complete=true", a.Relais.Attendre("relais: image n=1 "));
                Assert.Contains("1280x800", a.Relais.Attendre("relais: image n=1 "));
                // Each ack lets the next packet go.
                a.Relais.Attendre("relais: image n=3 ");
                Assert.Contains("\"mode\":\"auto\"", a.Relais.Attendre("\"t\":\"stats\""));
                // n marks how long the relay log is, so the next waits only match lines written
                // after the quality change.
                int n = a.Relais.Lignes.Length;
                a.Relais.Envoyer("{\"t\":\"qualite\",\"mode\":\"eco\",\"fps\":10}");
                // A new mode starts again from a full frame, scaled down in eco.
                a.Relais.Attendre("768x480 zones=1", apres: n, autres: "complete=true");
                a.Relais.Attendre("\"mode\":\"eco\"", apres: n);
                n = a.Relais.Lignes.Length;
                a.Relais.Envoyer("{\"t\":\"qualite\",\"q\":\"haute\"}");
                // The "haute" quality request is reported in stats as mode hd.
                a.Relais.Attendre("\"mode\":\"hd\"", apres: n);
            }
        }

        [Fact]
        public void Capture_arretee_puis_relancee_aussitot_ne_tourne_que_sur_un_fil()
        {
            // No relay: each send fails, so the first thread sleeps 500 ms while the capture restarts.
            Capture c = new Capture(new Connexion("ws://127.0.0.1:9/ws", () => new Dictionary<string, object>()));
            // The address points at port 9 with no relay behind it, so every send fails.
            c.Demarrer();
            // The first capture thread is read from the private field "fil" before the restart
            // replaces it.
            Thread premier = Aide.Champ<Thread>(c, "fil");
            Thread.Sleep(300);
            // Stop and start back to back, while the first thread is still in its sleep after a
            // failed send.
            c.Arreter(); c.Demarrer();
            Thread.Sleep(1500);
            // The first thread must have ended, leaving only the thread started by the second
            // Demarrer.
            Assert.False(premier.IsAlive);
            // Stops the second thread so it does not outlive the test.
            c.Arreter();
        }

        [Fact]
        public void Ecrans_liste_et_choix_repartent_d_une_trame_complete()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                // Marks the log length so the reply to this request is not confused with the list
                // sent when the session opened.
                int n = a.Relais.Lignes.Length;
                a.Relais.Envoyer("{\"t\":\"ecrans\"}");
                string liste = a.Relais.Attendre("\"t\":\"ecrans\"", apres: n);
                // With one screen, the list holds a single entry, flagged as primary.
                Assert.Contains("\"nom\":\"Écran 1\"", liste);
                Assert.Contains("\"principal\":true", liste);
                n = a.Relais.Lignes.Length;
                // -1 on a single screen falls back to the primary.
                a.Relais.Envoyer("{\"t\":\"ecran\",\"i\":-1}");
                Assert.Contains("\"actuel\":0", a.Relais.Attendre("\"t\":\"ecrans\"", apres: n));
                // Choosing a screen restarts the stream with a full frame.
                a.Relais.Attendre("complete=true", apres: n);
            }
        }

        [Fact]
        public void Souris_et_clavier_sont_injectes_sur_la_zone_capturee_et_relaches_en_fin_de_session()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                a.Relais.Envoyer("{\"t\":\"souris\",\"x\":0.25,\"y\":0.75,\"bouton\":\"gauche\",\"bas\":true}");
                // 0.25 and 0.75 of 1280x800, on 0..65535 of the virtual screen; move + left down.
                a.AttendreJournal("SendInput mouse dx=16384 dy=49151 data=0 flags=0xc003");
                a.Relais.Envoyer("{\"t\":\"souris\",\"x\":2,\"y\":-1,\"molette\":-120}");
                // x 2 and y -1 lie outside 0..1 and come out as 65535 and 0. The wheel delta -120
                // is passed through as data.
                a.AttendreJournal("SendInput mouse dx=65535 dy=0 data=-120 flags=0xc801");
                a.Relais.Envoyer("{\"t\":\"clavier\",\"vk\":65,\"bas\":true}");
                // vk 65 appears in hex as 0x41.
                a.AttendreJournal("SendInput key vk=0x41 flags=0x0");
                a.Relais.Envoyer("{\"t\":\"fin\"}");
                // Held key and button are let go.
                a.AttendreJournal("SendInput key vk=0x41 flags=0x2");
                a.AttendreJournal("SendInput mouse dx=0 dy=0 data=0 flags=0x4");
            }
        }

        [Fact]
        public void Laser_et_dessin_passent_par_la_superposition()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                a.Relais.Envoyer("{\"t\":\"laser\",\"x\":0.5,\"y\":0.5}");
                // The laser is drawn on a layered window covering the whole 1280x800 capture area.
                a.AttendreJournal("UpdateLayeredWindow 1280x800 at 0,0");
                // Points are fractions of 1280x800, so 0.1 gives 128,80 and 0.2 gives 256,160.
                // Moving each edge out by 8 gives 120,72 and 264,168.
                a.Relais.Envoyer("{\"t\":\"dessin\",\"id\":\"t1\",\"pts\":[[0.1,0.1],[0.2,0.2]],\"couleur\":\"#00FF00\",\"epaisseur\":4}");
                // The stroke's bounds, 128,80 to 256,160, padded by thickness plus outline (8).
                a.AttendreJournal("dirty 120,72-264,168");
                a.Relais.Envoyer("{\"t\":\"effacer\"}");
                // Clearing invalidates the whole overlay.
                a.AttendreJournal("dirty 0,0-1280,800");
            }
        }

        [Fact]
        public void Fichier_recu_est_enregistre_sans_rien_ecraser()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                // The name tries to climb out with "..\\". Only the last part is kept, so the file
                // lands as note.txt in the files folder.
                a.Relais.Envoyer("{\"t\":\"fichier\",\"nom\":\"..\\\\note.txt\",\"donnees\":\"U2FsdXQgIQ==\"}");
                // Same name again: the existing note.txt is kept and this payload gets the next
                // free name, "note (2).txt".
                a.Relais.Envoyer("{\"t\":\"fichier\",\"nom\":\"note.txt\",\"donnees\":\"QXV0cmU=\"}");
                string dossier = Path.Combine(a.Dossier, Agent.DossierFichiers());
                // Only the second file is awaited. Once it exists, the contents of both files are
                // checked.
                Aide.Attendre(() => File.Exists(Path.Combine(dossier, "note (2).txt")), quoi: "note (2).txt");
                Assert.Equal("Salut !", File.ReadAllText(Path.Combine(dossier, "note.txt")));
                Assert.Equal("Autre", File.ReadAllText(Path.Combine(dossier, "note (2).txt")));
            }
        }

        [Fact]
        public void Actions_processus_sas_et_redemarrage()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                a.Relais.Envoyer("{\"t\":\"action\",\"quoi\":\"verrouiller-session\"}");
                // An action on the whitelist replies ok:true and reaches LockWorkStation.
                Assert.Contains("\"ok\":true", a.Relais.Attendre("\"quoi\":\"verrouiller-session\","));
                a.AttendreJournal("LockWorkStation");
                a.Relais.Envoyer("{\"t\":\"action\",\"quoi\":\"format c:\"}");
                // An action outside the whitelist is refused with a reason that names the list.
                Assert.Contains("liste blanche", a.Relais.Attendre("\"quoi\":\"format c:\","));

                a.Relais.Envoyer("{\"t\":\"processus\"}");
                Assert.Contains("Zentatra-Agent.exe", a.Relais.Attendre("\"t\":\"processus\""));
                // Asking to kill the agent's own pid is refused, as Outils.Tuer does for any
                // Zentatra process.
                a.Relais.Envoyer("{\"t\":\"tuer\",\"pid\":" + a.Agent.Id + "}");
                Assert.Contains("Zentatra lui-même", a.Relais.Attendre("\"t\":\"tuer\""));

                a.Relais.Envoyer("{\"t\":\"redemarrer\"}");
                // The restart request goes through InitiateSystemShutdownEx with reboot set.
                Assert.Contains("reboot=1", a.AttendreJournal("InitiateSystemShutdownEx"));
            }
        }

        [Fact]
        public void Un_lien_perdu_termine_la_session_et_l_agent_se_reconnecte()
        {
            using (AgentHote a = new AgentHote())
            {
                a.Ouvrir();
                // Shift (vk 16, 0x10) is held down before the link drops.
                a.Relais.Envoyer("{\"t\":\"clavier\",\"vk\":16,\"bas\":true}");
                a.AttendreJournal("key vk=0x10 flags=0x0");
                // Closing the relay drops the link. The agent then ends the session and releases
                // the held key, logged with flags 0x2.
                a.Relais.Dispose();
                a.AttendreJournal("key vk=0x10 flags=0x2");
                // A new relay on the same port receives the agent's reconnection and its fresh
                // greeting.
                using (Relais revenu = new Relais(a.Relais.Port))
                {
                    revenu.Attendre("\"t\":\"bonjour\"");
                    // The new link has no session: input is ignored.
                    revenu.Envoyer("{\"t\":\"clavier\",\"vk\":17,\"bas\":true}");
                    // A fixed wait, because the check is that nothing is injected.
                    Thread.Sleep(1000);
                    // vk 17 would appear in hex as 0x11.
                    Assert.DoesNotContain(a.Journal, l => l.Contains("vk=0x11"));
                }
            }
        }
    }
}
