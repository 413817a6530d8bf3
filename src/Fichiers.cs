/*
 * Files exchanged with the technician: a received file is saved in the files folder under a name
 * that overwrites nothing, and a file the user picks is read as Base64 for the "fichier" message.
 */
using System;
using System.IO;

namespace Zentatra
{
    /// <summary>Fichiers reçus du technicien et envoyés par l'utilisateur.</summary>
    internal static class Fichiers
    {
        /// <summary>
        /// Folder for received files; null means the current user's Desktop\Zentatra.
        /// </summary>
        public static string DossierPersonnalise;

        public static string Dossier
        {
            get { return DossierPersonnalise ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zentatra"); }
        }

        /// <summary>
        /// Saves under the file name alone (no folder part); an existing "a.txt" gives "a (2).txt".
        /// Returns the full path.
        /// </summary>
        public static string Enregistrer(string nom, byte[] donnees)
        {
            nom = Path.GetFileName((nom ?? "").Replace('\\', '/'));
            foreach (char c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '_');
            if (nom.Trim('.', ' ').Length == 0) nom = "fichier";
            Directory.CreateDirectory(Dossier);
            string chemin = Path.Combine(Dossier, nom);
            for (int i = 2; File.Exists(chemin); i++)
                chemin = Path.Combine(Dossier, Path.GetFileNameWithoutExtension(nom) + " (" + i + ")" + Path.GetExtension(nom));
            File.WriteAllBytes(chemin, donnees);
            return chemin;
        }

        public static string Lire(string chemin)
        {
            return Convert.ToBase64String(File.ReadAllBytes(chemin));
        }
    }
}
