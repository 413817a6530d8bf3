/*
 * Chooses how the process runs from its command-line arguments: a Windows service, a session host,
 * an install, an uninstall, or the installer window when no known switch is given. "--service" is
 * checked first, before any Windows Forms setup. Every other path registers the emergency handler
 * and loads the theme, then parses the arguments into a case-insensitive switch table. Host mode
 * allows one instance per session, builds OptionsHote from the saved configuration, and runs the
 * host's message loop behind a tray icon whose menu the host updates through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Zentatra;

/// <summary>
/// Point d’entrée : QS (installateur), hôte depuis l’installation, ou service.
/// </summary>
static class Programme
{
    [STAThread]
    static int Main(string[] args)
    {
        // Every argument is scanned, so "--service" works in any position.
        foreach (string arg in args)
        {
            if (arg == "--service")
            {
                ServiceBase.Run(new ServiceAgent());
                return 0;
            }
        }

        Natif.ActiverDpi();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException must be set before any form is created; it sends UI-thread exceptions to
        // ThreadException instead of the default error dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException             += (s, e) => Hote.Urgence();
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Hote.Urgence();
        // Hote.Urgence runs on a normal exit as well as on both kinds of unhandled exception.
        Application.ApplicationExit                += (s, e) => Hote.Urgence();

        Theme.Charger();
        return MainAgent(args);
    }

    /// <summary>Mode agent : /hote, /installer, /desinstaller, /qs.</summary>
    static int MainAgent(string[] args)
    {
        // Keys ignore case, and a repeated switch keeps its last value.
        Dictionary<string, string> opts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string arg in args)
        {
            // The leading slashes or dashes are stripped and the text is split at the first colon
            // only, so "/mdp:a:b" gives key "mdp" with value "a:b", and "--Accord" gives key
            // "Accord" with an empty value.
            string val = arg.TrimStart('/', '-');
            int deuxPoints = val.IndexOf(':');
            opts[deuxPoints < 0 ? val : val.Substring(0, deuxPoints)] = deuxPoints < 0 ? "" : val.Substring(deuxPoints + 1);
        }

        // Precedence is hote, then installer, then desinstaller, then qs, whatever order the
        // arguments came in.
        if (opts.ContainsKey("hote"))
            return LancerHoteAgent();

        if (opts.ContainsKey("installer"))
        {
            try
            {
                string mdp;
                opts.TryGetValue("mdp", out mdp);
                string nom;
                opts.TryGetValue("nom", out nom);
                string serveur;
                opts.TryGetValue("serveur", out serveur);
                // The 10-character minimum applies only to a first install; if the agent is
                // already installed, mdp may be missing and Installer still runs.
                if (!Agent.EstInstalle() && (mdp == null || mdp.Length < 10))
                {
                    Console.Error.WriteLine(
                        "Mot de passe de 10 caractères minimum requis (/mdp:...).");
                    return 2;
                }
                // The consent flag is the presence of "accord" alone, and nom and serveur stay
                // null when they are absent.
                Agent.Installer(mdp,
                    opts.ContainsKey("accord"), nom, serveur);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        if (opts.ContainsKey("desinstaller"))
        {
            // Unless "silencieux" is given, the user must confirm, and declining exits with 1.
            if (!opts.ContainsKey("silencieux")
                && !FenetreDialogue.Demander(null,
                    "Désinstaller l’agent Zentatra ?",
                    "Les techniciens VELDARA ne pourront plus se connecter à ce poste "
                    + "sans le QS.", "Désinstaller", "Annuler", "arret", Theme.Rouge))
                return 1;
            // Any failure during uninstall returns 1 without printing the error.
            try { Agent.Desinstaller(); return 0; }
            catch { return 1; }
        }

        if (opts.ContainsKey("qs"))
            return LancerQs(opts);

        // Sans argument : installateur.
        Application.Run(new FenetreInstallation());
        return 0;
    }

    /// <summary>
    /// QS : fenêtre principale et mot de passe de session, tiré au hasard en mémoire et renouvelé
    /// après chaque session.
    /// </summary>
    static int LancerQs(Dictionary<string, string> opts)
    {
        string mdp = null;
        Action regenerer = () =>
        {
            // Eight characters without look-alikes (no 0/o, 1/l/i), short enough for the window's
            // password row.
            const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
            byte[] octets = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(octets);
            char[] c = new char[octets.Length];
            for (int i = 0; i < c.Length; i++) c[i] = alphabet[octets[i] % alphabet.Length];
            mdp = new string(c);
        };
        regenerer();
        string serveur;
        opts.TryGetValue("serveur", out serveur);
        Hote h = new Hote(string.IsNullOrEmpty(serveur) ? Config.Serveur : serveur, new OptionsHote
        {
            Id = Agent.CalculerId(),
            Utilisateur = () => Environment.UserName,
            MotDePasseActuel = () => mdp,
            RegenererMotDePasse = regenerer,
            VerifierMdp = essai => essai == mdp,
        });
        // Returns when the QS window is closed.
        Application.Run(h.Contexte);
        return 0;
    }

    static int LancerHoteAgent()
    {
        bool unique;
        // The Local\ prefix scopes the mutex to the current session, so one host can run per
        // session.
        using (new System.Threading.Mutex(true,
            "Local\\Zentatra-Agent-Hote", out unique))
        {
            if (!unique)
                return 1; // déjà en cours

            ConfigAgent config = ConfigAgent.Charger();
            // Exit code 2 marks a missing configuration or a configuration without a hash.
            if (config == null || config.Hash == null)
                return 2; // non installé

            Bureau.Actif = true;
            Fichiers.DossierPersonnalise = Agent.DossierFichiers();
            string id = Agent.CalculerId();
            OptionsHote options = new OptionsHote
            {
                Mode      = "agent",
                Id        = id,
                Fenetre   = false,
                Nom       = config.Nom,
                Utilisateur = () =>
                {
                    return Agent.UtilisateurSession() ?? "Aucun utilisateur connecté";
                },
                VerifierMdp = config.Verifier,
                AccordRequis = () => config.Accord && Agent.UtilisateurSession() != null
                    && string.Equals(Bureau.NomEntree(), "Default",
                        StringComparison.OrdinalIgnoreCase),
            };
            Hote h = new Hote(
                config.Serveur ?? "wss://relais-agent.example/ws",
                options);

            using (NotifyIcon icone = new NotifyIcon())
            {
                icone.Icon = Theme.IconeAppli ?? SystemIcons.Application;
                string idf = Hote.FormaterId(id);
                icone.Text = "Zentatra Agent (VELDARA) — ID " + idf;
                // Zone d’information du poste : identité, état de session, copie.
                ContextMenuStrip infos = new ContextMenuStrip();
                infos.Renderer = new RenduMenuNuit();
                infos.ShowImageMargin = false;
                infos.Font = new Font("Segoe UI", 9.5f);
                infos.Items.Add("Zentatra Agent · VELDARA").Enabled = false;
                infos.Items.Add("ID du poste : " + idf).Enabled = false;
                // The item is kept in a variable so the EtatSession callback can rewrite its text
                // later.
                ToolStripItem etat = infos.Items.Add("Aucune session en cours");
                etat.Enabled = false;
                infos.Items.Add(new ToolStripSeparator());
                infos.Items.Add("Copier l’ID", null, delegate
                {
                    // Clipboard errors are ignored.
                    try { Clipboard.SetText(idf); } catch { }
                });
                icone.ContextMenuStrip = infos;

                icone.Visible = true;
                // Both callbacks swallow exceptions so that a failing tray update cannot break the
                // host.
                h.Notifier = (titre, texte) =>
                {
                    try { icone.ShowBalloonTip(5000, titre, texte, ToolTipIcon.Info); }
                    catch { }
                };
                h.EtatSession = (texte) =>
                {
                    try { etat.Text = texte; } catch { }
                };
                // This blocks until the host's context ends. The icon is then hidden so it does
                // not stay in the tray after the process exits.
                Application.Run(h.Contexte);
                icone.Visible = false;
            }
            return 0;
        }
    }
}

/// <summary>Options du mode hôte embarqué.</summary>
internal class OptionsHote
{
    // "qs" par défaut ; "agent" : installé dans le parc.
    public string Mode = "qs";
    public string Id;
    /// <summary>
    /// Host mode sets this to false, and MotDePasseActuel and RegenererMotDePasse are left null
    /// there.
    /// </summary>
    public bool Fenetre = true;
    public string Nom;
    public Func<string, bool> VerifierMdp;
    public Func<bool> AccordRequis;
    public Func<string> Utilisateur;
    public Func<string> MotDePasseActuel;
    public Action RegenererMotDePasse;
}
