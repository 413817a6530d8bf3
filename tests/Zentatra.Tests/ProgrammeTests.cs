// Jobs 2, 3 and 4, and Programme's switch rules: the built exe run with its arguments.
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace Zentatra.Tests
{
    public class ProgrammeTests : SansConfigResiduelle
    {
        /// <summary>
        /// Programme is found by name in the assembly that holds Hote, so its static methods can be
        /// called in this process through Aide.Appeler.
        /// </summary>
        static readonly Type Programme = typeof(Hote).Assembly.GetType("Zentatra.Programme");

        [Fact]
        public void Installer_en_ligne_de_commande_exige_10_caracteres_puis_rend_l_erreur_d_Installer()
        {
            // A password shorter than 10 characters makes the exe exit with 2 and write the rule
            // on stderr.
            var court = Aide.Lancer("/installer /mdp:court /accord");
            Assert.Equal(2, court.code);
            Assert.Contains("Mot de passe de 10 caractères minimum requis", court.erreurs);

            // Off Windows, Agent.Installer stops at the settings folder's ACL, which Mono lacks.
            var complet = Aide.Lancer("/installer /mdp:motdepasse-long /nom:Accueil /serveur:ws://127.0.0.1:9/ws /accord");
            // A long enough password passes the check and reaches Agent.Installer. Its failure
            // gives exit code 1 and the exception text on stderr.
            Assert.Equal(1, complet.code);
            Assert.Contains("not supported", complet.erreurs);
        }

        [Fact]
        public void Interrupteurs_sans_casse_coupes_au_premier_deux_points_et_par_ordre_de_priorite()
        {
            // installer wins over desinstaller, whatever the order and case.
            Assert.Equal(2, Aide.Lancer("/desinstaller /silencieux --INSTALLER /Mdp:court").code);
            // "12345:67890" is the whole value, long enough for the rule.
            Assert.Equal(1, Aide.Lancer("/installer /mdp:12345:67890").code);
            // hote wins over installer; without agent.json it stops with 2.
            Aide.EffacerConfig();
            var hote = Aide.Lancer("/installer /mdp:motdepasse-long -hote");
            Assert.Equal(2, hote.code);
            // The refusal writes nothing to stderr.
            Assert.Equal("", hote.erreurs);
        }

        [Fact]
        public void Desinstaller_silencieux_retire_le_service_et_la_confirmation_refusee_rend_1()
        {
            Aide.EcrireConfig("ws://127.0.0.1:9/ws");
            var silencieux = Aide.Lancer("/desinstaller /silencieux");
            // The silent uninstall asks nothing, deletes the service and removes agent.json, so
            // Charger returns null.
            Assert.Equal(0, silencieux.code);
            Assert.Contains("win32: DeleteService", silencieux.erreurs);
            Assert.Null(ConfigAgent.Charger());

            Aide.EcrireConfig("ws://127.0.0.1:9/ws");
            string titre = null;
            // Registers a callback that runs when the dialog opens. It records the title and
            // presses Annuler.
            Aide.QuandOuvert<FenetreDialogue>(d => { titre = Aide.Champ<string>(d, "titre"); Aide.Cliquer(d, "Annuler"); });
            // Called in this process so the dialog callback can reach the window. Cancelling
            // returns 1 and leaves the config in place.
            Assert.Equal(1, Aide.Appeler(Programme, "MainAgent", new object[] { new[] { "/desinstaller" } }));
            Assert.Equal("Désinstaller l’agent Zentatra ?", titre);
            Assert.NotNull(ConfigAgent.Charger());
        }

        [Fact]
        public void Hote_refuse_une_configuration_sans_hash_et_une_seconde_instance()
        {
            Aide.EcrireConfig("ws://127.0.0.1:9/ws");
            bool unique;
            // Taking the host's named mutex first makes LancerHoteAgent see another instance and
            // return 1.
            using (Mutex m = new Mutex(true, "Local\\Zentatra-Agent-Hote", out unique))
            {
                Assert.Equal(1, Aide.Appeler(Programme, "LancerHoteAgent"));
                m.ReleaseMutex();
            }
            // A config with only the server and no password hash makes /hote exit with 2.
            System.IO.File.WriteAllText(System.IO.Path.Combine(ConfigAgent.Dossier, "agent.json"), "{\"Serveur\":\"ws://127.0.0.1:9/ws\"}");
            Assert.Equal(2, Aide.Lancer("/hote").code);
        }

        [Fact]
        public void Service_lance_l_hote_dans_la_session_et_relaie_le_ctrl_alt_suppr()
        {
            ServiceAgent service = new ServiceAgent();
            // OnStart and OnStop are protected on ServiceBase, so they are invoked through
            // reflection.
            MethodInfo demarrer = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo arreter = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance);
            // JournalNatif collects the native-call lines logged while the action runs.
            string journal = Aide.JournalNatif(() =>
            {
                demarrer.Invoke(service, new object[] { new string[0] });
                Thread.Sleep(500);
                // The Ctrl+Alt+Del request is made while the service runs. The sleeps give the
                // service time to start the host and to relay the request before stopping.
                Agent.DemanderSas();
                Thread.Sleep(1500);
                arreter.Invoke(service, null);
            });
            // The same exe, with --hote, on the session's visible desktop.
            Assert.Contains("\" --hote flags=0x8000400 desktop=winsta0\\default", journal);
            Assert.Contains("win32: SendSAS asUser=0", journal);
        }
    }
}
