// The rules the jobs rest on: the local password, the action whitelist and the process refusals.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Zentatra.Tests
{
    public class ReglesTests : SansConfigResiduelle
    {
        [Fact]
        public void Mot_de_passe_local_sale_et_verifie()
        {
            // A fresh config has no password set, so any check fails.
            ConfigAgent c = new ConfigAgent();
            Assert.False(c.Verifier("quelconque"));
            c.DefinirMotDePasse("motdepasse-42");
            string hash = c.Hash;
            // The stored hash is Base64 of 32 bytes.
            Assert.Equal(32, Convert.FromBase64String(hash).Length);
            Assert.True(c.Verifier("motdepasse-42"));
            Assert.False(c.Verifier("motdepasse-43"));
            Assert.False(c.Verifier(""));
            // Empty and null are rejected by returning false.
            Assert.False(c.Verifier(null));
            // A new salt each time; the count saved with the hash is the one used.
            c.DefinirMotDePasse("motdepasse-42");
            Assert.NotEqual(hash, c.Hash);
            // Changing the saved count after hashing makes the right password fail. This shows
            // Verifier uses the stored Iterations.
            c.Iterations = 1000;
            Assert.False(c.Verifier("motdepasse-42"));
        }

        [Fact]
        public void Configuration_illisible_donne_null()
        {
            Directory.CreateDirectory(ConfigAgent.Dossier);
            File.WriteAllText(Path.Combine(ConfigAgent.Dossier, "agent.json"), "pas du JSON");
            // Unparseable content gives null from Charger.
            Assert.Null(ConfigAgent.Charger());
        }

        [Fact]
        public void Liste_blanche_et_fermeture_de_session_selon_le_mode()
        {
            Assert.True(Outils.Connue("powershell"));
            Assert.True(Outils.Connue("fermer-session"));
            // Names match case-sensitively and only whole, so a different case or extra text is
            // unknown.
            Assert.False(Outils.Connue("PowerShell"));
            Assert.False(Outils.Connue("cmd.exe /c del"));
            Assert.False(Outils.Connue(null));

            // Run once in agent mode and once not. fermer-session must log off through
            // WTSLogoffSession in agent mode and through ExitWindowsEx otherwise.
            foreach (bool agent in new[] { true, false })
            {
                string raison = "non appelé";
                ManualResetEvent fait = new ManualResetEvent(false);
                string journal = Aide.JournalNatif(() =>
                {
                    // The callback gets ok, a reason and info. raison becomes null only on
                    // success, and WaitOne limits the wait to 5 s.
                    Outils.Executer("fermer-session", agent, (ok, r, info) => { raison = ok ? null : r; fait.Set(); });
                    Assert.True(fait.WaitOne(5000));
                });
                Assert.Null(raison);
                Assert.Contains(agent ? "win32: WTSLogoffSession" : "win32: ExitWindowsEx", journal);
            }
        }

        /// <summary>A copy of sleep under another name, so the process has that name.</summary>
        static Process Dormeur(string nom)
        {
            // Each call uses a new temp folder, so copies under the same name do not clash.
            string exe = Path.Combine(Aide.DossierTemp(), nom);
            File.Copy("/bin/sleep", exe);
            File.SetAttributes(exe, FileAttributes.Normal);
            // The copy is made executable before it starts, then runs with argument 30 so it stays
            // alive for the checks.
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
        }

        [Fact]
        public void Tuer_refuse_systeme_protection_et_Zentatra_et_termine_le_reste()
        {
            // pid 4 is refused as a critical system process.
            Assert.Equal("Processus système critique : refusé.", Outils.Tuer(4));
            Assert.Contains("Zentatra lui-même", Outils.Tuer(Process.GetCurrentProcess().Id));
            // A pid near int.MaxValue is expected not to exist, giving the not-found message.
            Assert.Contains("introuvable", Outils.Tuer(int.MaxValue - 7));
            foreach (var cas in new[] { Tuple.Create("lsass", "critique (lsass)"), Tuple.Create("MsMpEng", "Protection du poste"),
                                        Tuple.Create("hlab-agent", "Protection du poste"), Tuple.Create("Zentatra-X", "Processus Zentatra") })
                using (Process p = Dormeur(cas.Item1))
                {
                    // A short pause so the copy is running under its name before Tuer looks it up.
                    Thread.Sleep(200);
                    Assert.Contains(cas.Item2, Outils.Tuer(p.Id));
                    // A refused process is still running, and the test kills it itself.
                    Assert.False(p.HasExited);
                    p.Kill();
                }
            using (Process p = Dormeur("ordinaire"))
            {
                Thread.Sleep(200);
                // null means Tuer reported success, and the process has exited.
                Assert.Null(Outils.Tuer(p.Id));
                Assert.True(p.HasExited);
            }
        }
    }
}
