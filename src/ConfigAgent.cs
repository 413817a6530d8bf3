/*
 * Stores the agent's settings as JSON in a folder under common application data whose ACL grants
 * full control only to LocalSystem and Administrators, plus a local password as a salted
 * PBKDF2-SHA256 hash. Charger returns null on any failure; DefinirMotDePasse changes only memory
 * until Enregistrer runs.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace Zentatra
{
    // =====================================================================
    //  Configuration locale de l'agent : %ProgramData%\VELDARA\Zentatra\agent.json,
    //  ACL SYSTEM + Administrateurs (un utilisateur normal ne peut pas y écrire).
    // =====================================================================
    class ConfigAgent
    {
        public string Serveur;
        public string Nom;
        /// <summary>
        /// Both Base64: a 16-byte salt and a 32-byte derived key.
        /// </summary>
        public string Sel, Hash;    // mot de passe local (PBKDF2)
        /// <summary>
        /// Saved with the hash, so verification uses the count in effect when the password was set.
        /// </summary>
        public int Iterations = 120000;
        public bool Accord;

        public static string Dossier
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELDARA", "Zentatra"); }
        }
        static string Fichier { get { return Path.Combine(Dossier, "agent.json"); } }

        public static ConfigAgent Charger()
        {
            // Missing and unreadable files both give null.
            try { return new JavaScriptSerializer().Deserialize<ConfigAgent>(File.ReadAllText(Fichier, Encoding.UTF8)); }
            catch { return null; }
        }

        public void Enregistrer()
        {
            Directory.CreateDirectory(Dossier);
            DirectorySecurity acl = new DirectorySecurity();
            // Inherited entries are removed and not copied, leaving only the two rules below.
            acl.SetAccessRuleProtection(true, false);
            WellKnownSidType[] porteurs = { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid };
            foreach (WellKnownSidType sid in porteurs)
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(Dossier, acl);
            // Every public field is written, including Sel and Hash.
            File.WriteAllText(Fichier, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }

        public void DefinirMotDePasse(string mdp)
        {
            byte[] sel = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sel);
            Sel = Convert.ToBase64String(sel);
            // A new random salt on each call.
            Hash = Convert.ToBase64String(Deriver(mdp, sel, Iterations));
        }

        public bool Verifier(string essai)
        {
            // Empty attempts and unset passwords always fail.
            if (string.IsNullOrEmpty(essai) || Sel == null || Hash == null) return false;
            byte[] attendu = Deriver(essai, Convert.FromBase64String(Sel), Iterations);
            byte[] recu = Convert.FromBase64String(Hash);
            // Compares every byte without early exit; a length mismatch already makes diff
            // non-zero.
            int diff = attendu.Length ^ recu.Length;
            for (int i = 0; i < Math.Min(attendu.Length, recu.Length); i++) diff |= attendu[i] ^ recu[i];
            return diff == 0;
        }

        static byte[] Deriver(string mdp, byte[] sel, int iterations)
        {
            // The password's UTF-8 bytes are derived with SHA-256.
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(mdp), sel, iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
