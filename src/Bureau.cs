/*
 * Follows the input desktop: the user's "Default" desktop, or the secure desktop (UAC, lock
 * screen, Ctrl+Alt+Del) while it shows. In agent mode the capture and input threads attach to it,
 * so they keep working there.
 */
using System;
using System.Text;

namespace Zentatra
{
    /// <summary>Bureau d'entrée courant (Default / Winlogon).</summary>
    internal static class Bureau
    {
        /// <summary>
        /// When true, Suivre attaches the calling thread to the input desktop.
        /// </summary>
        public static bool Actif;

        /// <summary>
        /// The desktop the calling thread is attached to, kept open while it is in use.
        /// </summary>
        [ThreadStatic] static IntPtr attache;

        /// <summary>Nom du bureau d'entrée ("Default" quand le bureau de l'utilisateur est affiché), null si inconnu.</summary>
        public static string NomEntree() { return Ouvrir(false); }

        /// <summary>
        /// Returns the input desktop's name (null when unknown) and, when Actif, attaches the
        /// calling thread to it.
        /// </summary>
        public static string Suivre() { return Ouvrir(Actif); }

        /// <summary>
        /// Opens the input desktop and reads its name; attached, it stays open and the desktop
        /// attached before is closed, else it is closed at once.
        /// </summary>
        static string Ouvrir(bool attacher)
        {
            IntPtr h = Natif.OpenInputDesktop(0, false, Natif.MAXIMUM_ALLOWED);
            if (h == IntPtr.Zero) return null;
            string nom = Nom(h);
            if (attacher && Natif.SetThreadDesktop(h))
            {
                if (attache != IntPtr.Zero) Natif.CloseDesktop(attache);
                attache = h;
            }
            else Natif.CloseDesktop(h);
            return nom;
        }

        static string Nom(IntPtr h)
        {
            byte[] tampon = new byte[256];
            int n;
            if (!Natif.GetUserObjectInformation(h, Natif.UOI_NAME, tampon, tampon.Length, out n)) return null;
            // UTF-16 with its terminating NUL.
            return Encoding.Unicode.GetString(tampon, 0, Math.Min(n, tampon.Length)).TrimEnd('\0');
        }
    }
}
