// Test helpers: running the built exe, the relay stand-in, clicking FenetreK zones, waiting.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentatra.Tests
{
    static class Aide
    {
        public const string Mdp = "motdepasse-42";
        public static string Exe { get { return typeof(Hote).Assembly.Location; } }
        public static string Racine
        {
            get
            {
                string d = Path.GetDirectoryName(Exe);
                while (!File.Exists(Path.Combine(d, "Zentatra-Agent.csproj"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static string DossierTemp()
        {
            string d = Path.Combine(Path.GetTempPath(), "zentatra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the exe under Mono as a user would; returns the exit code, stdout and stderr.</summary>
        public static (int code, string sortie, string erreurs) Lancer(string args, string dossier = null, int ms = 60000)
        {
            using (Process p = Demarrer(args, dossier))
            {
                // Both pipes are drained at once, so a chatty stderr cannot block the child.
                var sortie = p.StandardOutput.ReadToEndAsync();
                string erreurs = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(ms), "le programme ne s'est pas terminé");
                // Mono's X11 keyboard setup now and then prints this line of its own.
                return (p.ExitCode, sortie.Result, erreurs.Replace("Could not set X locale modifiers\n", ""));
            }
        }

        public static Process Demarrer(string args, string dossier = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true, WorkingDirectory = dossier ?? DossierTemp()
            };
            return Process.Start(psi);
        }

        /// <summary>agent.json where ConfigAgent reads it, as the install writes it (without the ACL Mono lacks).</summary>
        public static ConfigAgent EcrireConfig(string serveur, bool accord = false)
        {
            ConfigAgent c = new ConfigAgent { Serveur = serveur, Nom = "Poste test", Accord = accord };
            c.DefinirMotDePasse(Mdp);
            Directory.CreateDirectory(ConfigAgent.Dossier);
            File.WriteAllText(Path.Combine(ConfigAgent.Dossier, "agent.json"), new JavaScriptSerializer().Serialize(c));
            return c;
        }

        public static void EffacerConfig()
        {
            try { Directory.Delete(ConfigAgent.Dossier, true); } catch (DirectoryNotFoundException) { }
        }

        /// <summary>Waits until the condition holds.</summary>
        public static void Attendre(Func<bool> condition, int ms = 15000, string quoi = "condition")
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("attente dépassée : " + quoi);
                Thread.Sleep(20);
            }
        }

        /// <summary>A press and release at a logical point of the window, as the mouse gives them.</summary>
        public static void Cliquer(FenetreK f, float x, float y)
        {
            float k = (float)typeof(FenetreK).GetField("k", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * k), (int)(y * k), 0);
            foreach (string nom in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(nom, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { e });
        }

        /// <summary>Clicks the middle of the zone whose text or icon matches.</summary>
        public static void Cliquer(FenetreK f, string texteOuIcone)
        {
            Zone z = Zones(f).First(c => c.Texte == texteOuIcone || c.Icone == texteOuIcone);
            Cliquer(f, z.R.X + z.R.Width / 2, z.R.Y + z.R.Height / 2);
        }

        public static List<Zone> Zones(FenetreK f)
        {
            return (List<Zone>)typeof(FenetreK).GetField("zones", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        public static T Champ<T>(object o, string nom)
        {
            return (T)o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Appeler(Type t, string nom, params object[] args)
        {
            return t.GetMethod(nom, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).Invoke(null, args);
        }

        public static T Fenetre<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Runs on the test thread once each modal loop is up: a timer acts on the open dialog.
        /// </summary>
        public static void QuandOuvert<T>(Action<T> action) where T : Form
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                T f = Fenetre<T>();
                if (f == null || !f.Visible) return;
                t.Stop(); t.Dispose();
                action(f);
            };
            t.Start();
        }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);

        /// <summary>What the Windows stand-in writes to this process's native stderr during the action.</summary>
        public static string JournalNatif(Action action)
        {
            string fichier = Path.GetTempFileName();
            int ancien = dup(2);
            using (FileStream f = new FileStream(fichier, FileMode.Create))
            {
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), 2);
                try { action(); }
                finally { dup2(ancien, 2); }
            }
            return File.ReadAllText(fichier);
        }
    }

    /// <summary>For test classes that write agent.json: xunit disposes each one after its test, so none is left behind.</summary>
    public abstract class SansConfigResiduelle : IDisposable
    {
        public void Dispose() { Aide.EffacerConfig(); }
    }

    /// <summary>stubs/relais, the relay and technician's console stand-in, driven through its stdin and stdout.</summary>
    sealed class Relais : IDisposable
    {
        readonly Process node;
        readonly List<string> lignes = new List<string>();
        public readonly string Url, Dossier = Aide.DossierTemp();

        public readonly int Port;

        public Relais(int port = 0)
        {
            if (port == 0)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            }
            Port = port;
            Url = "ws://127.0.0.1:" + port + "/ws";
            node = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Aide.Racine, "stubs", "relais", "relais.js") + "\" " + port + " \"" + Dossier + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            node.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lignes) lignes.Add(e.Data); };
            node.BeginOutputReadLine();
            Attendre("relais: écoute");
        }

        public void Envoyer(string json) { node.StandardInput.WriteLine(json); node.StandardInput.Flush(); }

        public string[] Lignes { get { lock (lignes) return lignes.ToArray(); } }

        /// <summary>The first line holding every fragment, after skipping <paramref name="apres"/> lines.</summary>
        public string Attendre(string fragment, int ms = 20000, int apres = 0, params string[] autres)
        {
            string trouvee = null;
            Aide.Attendre(() => (trouvee = Lignes.Skip(apres).FirstOrDefault(l => l.Contains(fragment) && autres.All(l.Contains))) != null, ms, fragment);
            return trouvee;
        }

        public void Dispose()
        {
            try { node.Kill(); } catch { }
            node.Dispose();
        }
    }
}
