/*
 * Runs one executable in three roles: an installer that copies the binary, registers an auto-start
 * service with restart-on-failure actions and writes registry entries; the service, which watches
 * the active console session and starts a copy of the binary there with a duplicated service
 * token; and that copy, which asks for Ctrl+Alt+Del. The request goes through a named global
 * event: DemanderSas sets it, and the service thread AttendreSas waits on it and calls SendSAS.
 * Installing and removing both call ArreterService before touching the exe. The machine ID is a
 * nine-digit number derived from a hash of the machine GUID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Zentatra
{
    /// <summary>
    /// Service Windows (LocalSystem) + installation + agent distinct.
    /// L'agent est le même binaire lancé en mode service ou en mode agent.
    /// </summary>
    internal static class Agent
    {
        public const string NomService = "ZentatraAgent";
        /// <summary>
        /// The Global\ prefix puts the event in the global kernel namespace, so a process in the
        /// user session and the service in session 0 open the same object.
        /// </summary>
        public const string EvenementSas = @"Global\Zentatra-SAS";

        /// <summary>
        /// WTS_INFO_CLASS values passed to WTSQuerySessionInformation to read the account name and
        /// the domain name.
        /// </summary>
        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;

        public static string DossierInstallation
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VELDARA", "Zentatra"); }
        }

        public static string ExeInstalle { get { return Path.Combine(DossierInstallation, "Zentatra-Agent.exe"); } }

        /// <summary>ID du poste : identique à celui du QS (même GUID machine, même algorithme).</summary>
        public static string CalculerId()
        {
            // The 64-bit registry view is used so a 32-bit process still finds MachineGuid; any
            // failure leaves guid null, and the machine name is used instead.
            string guid = null;
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch { }
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                var d = sha.ComputeHash(Encoding.UTF8.GetBytes(guid + "|agent|zentatra"));
                // The first eight digest bytes are read as a ulong in the machine's byte order.
                ulong n = BitConverter.ToUInt64(d, 0);
                // Modulo 900000000 plus 100000000 keeps the ID at exactly nine digits, from
                // 100000000 to 999999999; for example n % 900000000 = 0 gives 100000000.
                return (100000000UL + n % 900000000UL).ToString();
            }
        }

        /// <summary>"Nom complet \ Compte" de l'utilisateur connecté à la session active.</summary>
        public static string UtilisateurSession()
        {
            IntPtr buf;
            int taille;
            // This is the caller's own session, not the console session, so the answer depends on
            // which process calls it.
            int sessionId = Process.GetCurrentProcess().SessionId;
            string compte = null, domaine = null;
            if (Natif.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out buf, out taille))
            {
                compte = Marshal.PtrToStringUni(buf);
                // The buffer belongs to WTS and is freed with WTSFreeMemory only after the string
                // has been copied out.
                Natif.WTSFreeMemory(buf);
            }
            if (Natif.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSDomainName, out buf, out taille))
            {
                domaine = Marshal.PtrToStringUni(buf);
                Natif.WTSFreeMemory(buf);
            }
            // No account name yields null; otherwise the result is DOMAIN\account, or the account
            // alone when the domain is empty.
            if (string.IsNullOrEmpty(compte)) return null;
            return string.IsNullOrEmpty(domaine) ? compte : domaine + @"\" + compte;
        }

        /// <summary>
        /// Dossier « Zentatra » sur le bureau de l'utilisateur connecté.
        /// Un service LocalSystem n'a pas de bureau (ni d'OneDrive) : on l'interroge
        /// d'abord via son profil. Repli : dossier commun.
        /// </summary>
        public static string DossierFichiers()
        {
            IntPtr jeton;
            // WTSQueryUserToken succeeds only for a caller with the TCB privilege, such as
            // LocalSystem; in other cases the shared Documents folder below is used.
            if (Natif.WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out jeton))
            {
                try
                {
                    var sb = new StringBuilder(260);
                    // taille passes the buffer capacity in and gets the required length back.
                    int taille = sb.Capacity;
                    if (Natif.GetUserProfileDirectory(jeton, sb, ref taille))
                    {
                        string bureau = Path.Combine(sb.ToString(), "Desktop");
                        // The ordinary Desktop wins; the OneDrive\Desktop path is tried only when
                        // the first one does not exist.
                        if (Directory.Exists(bureau)) return Path.Combine(bureau, "Zentatra");
                        string odrive = Path.Combine(sb.ToString(), "OneDrive", "Desktop");
                        if (Directory.Exists(odrive)) return Path.Combine(odrive, "Zentatra");
                    }
                }
                finally { Natif.CloseHandle(jeton); }
            }
            // Reached when there is no token, no profile path or no desktop folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Zentatra");
        }

        public static void DemanderSas()
        {
            try
            {
                // Opening fails when no service has created the event (not installed or not
                // running); the exception is swallowed, so the call then does nothing.
                using (var e = EventWaitHandle.OpenExisting(EvenementSas))
                    e.Set();
            }
            catch { /* pas de service en attente */ }
        }

        public static void Redemarrer()
        {
            // The shutdown privilege has to be enabled on the token first, or
            // InitiateSystemShutdownEx is refused.
            Natif.ActiverPrivilege("SeShutdownPrivilege");
            // Local machine (null), message shown for 5 seconds, applications force-closed and a
            // reboot afterwards, with the reason marked as a planned application shutdown.
            Natif.InitiateSystemShutdownEx(null,
                "Redémarrage demandé par le technicien VELDARA (Zentatra).", 5, true, true,
                Natif.SHTDN_REASON_MAJOR_APPLICATION | Natif.SHTDN_REASON_FLAG_PLANNED);
        }

        // ---------------------------------------------------------------
        //  Installation / désinstallation
        // ---------------------------------------------------------------
        public static bool EstInstalle()
        {
            // Reading Status queries the service manager and throws when no service has this name;
            // that exception is the only test used.
            try { using (var sc = new ServiceController(NomService)) { var s = sc.Status; return true; } }
            catch { return false; }
        }

        /// <summary>Installe (ou met à jour) le service et copie l'exe. Admin requis.</summary>
        public static void Installer(string mdp, bool accord, string nom, string serveur)
        {
            // Saved settings are the starting point, so an update with an empty password keeps the
            // stored hash.
            var cfg = ConfigAgent.Charger() ?? new ConfigAgent();
            // Server order: the argument, then the saved value, then the built-in default.
            cfg.Serveur = string.IsNullOrEmpty(serveur) ? (cfg.Serveur ?? Config.Serveur) : serveur;
            cfg.Accord = accord;
            // An empty name clears the saved name instead of keeping it.
            cfg.Nom = string.IsNullOrEmpty(nom) ? null : nom.Trim();
            if (!string.IsNullOrEmpty(mdp)) cfg.DefinirMotDePasse(mdp);
            // With no new password and no stored hash, installation stops here, before the service
            // or any file is touched.
            if (cfg.Hash == null) throw new InvalidOperationException("Un mot de passe d'accès est obligatoire.");

            // Arrêter l'ancien avant d'écraser l'exe.
            ArreterService();

            Directory.CreateDirectory(DossierInstallation);
            string source = System.Windows.Forms.Application.ExecutablePath;
            // The copy is skipped when running from the installed path, because a file cannot be
            // copied onto itself; the full paths are compared case-insensitively.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(ExeInstalle), StringComparison.OrdinalIgnoreCase))
            {
                // Un hôte encore vivant peut verrouiller l'ancien exe : on le ferme.
                foreach (var p in Process.GetProcessesByName("Zentatra-Agent"))
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        // Kill errors are ignored, and the wait gives up after 3 s.
                        try { p.Kill(); p.WaitForExit(3000); } catch { }
                    }
                // Overwriting is allowed, so an update replaces the old binary.
                File.Copy(source, ExeInstalle, true);
            }
            cfg.Enregistrer();

            // A failure to open the service manager with full access is reported as missing
            // administrator rights.
            IntPtr scm = Natif.OpenSCManager(null, null, Natif.SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new UnauthorizedAccessException("Droits administrateur nécessaires.");
            try
            {
                // An existing service is reused as it is, so an update replaces only the binary; a
                // new one is created as its own auto-start process, with a quoted path that
                // tolerates spaces and the --service argument.
                IntPtr svc = Natif.OpenService(scm, NomService, Natif.SERVICE_ALL_ACCESS);
                if (svc == IntPtr.Zero)
                    svc = Natif.CreateService(scm, NomService, "Zentatra Agent (VELDARA)",
                        Natif.SERVICE_ALL_ACCESS,
                        Natif.SERVICE_WIN32_OWN_PROCESS, Natif.SERVICE_AUTO_START, Natif.SERVICE_ERROR_NORMAL,
                        "\"" + ExeInstalle + "\" --service", null, IntPtr.Zero, null, null, null);
                // Reached only when both opening and creating failed; the Win32 error code goes
                // into the message.
                if (svc == IntPtr.Zero) throw new InvalidOperationException("Création du service impossible (" + Marshal.GetLastWin32Error() + ").");
                try
                {
                    var desc = new Natif.SERVICE_DESCRIPTION { lpDescription = "Accès à distance VELDARA (Zentatra) : prise en main par les techniciens VELDARA, sur mot de passe." };
                    Natif.ChangeServiceConfig2(svc, Natif.SERVICE_CONFIG_DESCRIPTION, ref desc);

                    // Reprise automatique après un plantage.
                    var acts = new Natif.SC_ACTION[]
                    {
                        new Natif.SC_ACTION { Type = Natif.SC_ACTION_RESTART, Delay = 5000 },
                        new Natif.SC_ACTION { Type = Natif.SC_ACTION_RESTART, Delay = 5000 },
                        new Natif.SC_ACTION { Type = Natif.SC_ACTION_RESTART, Delay = 30000 }
                    };
                    // SERVICE_FAILURE_ACTIONS takes a pointer to the array, so the SC_ACTION
                    // elements are written into one contiguous unmanaged block, each at offset i *
                    // taille.
                    int taille = Marshal.SizeOf(typeof(Natif.SC_ACTION));
                    IntPtr buf = Marshal.AllocHGlobal(taille * acts.Length);
                    try
                    {
                        for (int i = 0; i < acts.Length; i++)
                            Marshal.StructureToPtr(acts[i], new IntPtr(buf.ToInt64() + i * taille), false);
                        // Restart after 5 s, 5 s, then 30 s for the third and later failures; the
                        // failure count resets after 86400 s, one day without a failure.
                        var fa = new Natif.SERVICE_FAILURE_ACTIONS { dwResetPeriod = 86400, cActions = acts.Length, lpsaActions = buf };
                        Natif.ChangeServiceConfig2(svc, Natif.SERVICE_CONFIG_FAILURE_ACTIONS, ref fa);
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                finally { Natif.CloseServiceHandle(svc); }
            }
            finally { Natif.CloseServiceHandle(scm); }

            // Both registry steps run after the service exists, and their failures are ignored.
            AutoriserSasLogiciel();
            EntreeAjoutSuppression();

            // The service was stopped earlier, so Start does not hit a running instance; a start
            // failure or the 20 s timeout throws to the caller.
            using (var sc = new ServiceController(NomService))
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
        }

        private static void AutoriserSasLogiciel()
        {
            // SendSAS from a service is ignored unless this policy allows it; a value that already
            // exists is never overwritten.
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    // 1 = services ET applications logicielles.
                    if (k.GetValue("SoftwareSASGeneration") == null)
                        k.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>Entrée dans « Applications et fonctionnalités » pour désinstaller sans devoir retrouver l'exécutable.</summary>
        private static void EntreeAjoutSuppression()
        {
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZentatraAgent"))
                {
                    // UninstallString runs the installed exe with /desinstaller, so removal from
                    // the Windows apps list uses this same binary.
                    k.SetValue("DisplayName", "Zentatra Agent (VELDARA)");
                    k.SetValue("DisplayVersion", Config.Version);
                    k.SetValue("Publisher", "VELDARA");
                    k.SetValue("DisplayIcon", ExeInstalle);
                    k.SetValue("InstallLocation", DossierInstallation);
                    k.SetValue("UninstallString", "\"" + ExeInstalle + "\" /desinstaller");
                    // NoModify and NoRepair hide those buttons, leaving only uninstall.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private static void ArreterService()
        {
            try
            {
                using (var sc = new ServiceController(NomService))
                {
                    // Every failure, including a missing service or a 20 s timeout, is swallowed,
                    // so callers go on even if the service is still running.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch { }
        }

        /// <summary>Retire le service et l'agent. Admin requis. Zentatra.exe est supprimé par l'appelant.</summary>
        public static void Desinstaller()
        {
            // The service is stopped first so that deleting it takes effect at once instead of
            // being deferred until it stops.
            ArreterService();
            IntPtr scm = Natif.OpenSCManager(null, null, Natif.SC_MANAGER_ALL_ACCESS);
            if (scm != IntPtr.Zero)
            {
                // DELETE access is enough for DeleteService; a missing service or service manager
                // is skipped silently.
                IntPtr svc = Natif.OpenService(scm, NomService, Natif.DELETE);
                if (svc != IntPtr.Zero) { Natif.DeleteService(svc); Natif.CloseServiceHandle(svc); }
                Natif.CloseServiceHandle(scm);
            }
            // Copies started in the user session are killed so the exe is no longer in use.
            foreach (var p in Process.GetProcessesByName("Zentatra-Agent"))
                if (p.Id != Process.GetCurrentProcess().Id)
                {
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
            // The settings folder is deleted recursively.
            try { Directory.Delete(ConfigAgent.Dossier, true); } catch { }
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    b.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZentatraAgent", false);
            }
            catch { }
            // A file that cannot be deleted now, for example because this process is still running
            // from it, is scheduled for deletion at the next reboot.
            try { File.Delete(ExeInstalle); }
            catch { Natif.MoveFileEx(ExeInstalle, null, Natif.MOVEFILE_DELAY_UNTIL_REBOOT); }
            // The folder delete is not recursive, so it succeeds only once the folder is empty;
            // otherwise it is also deferred to the reboot.
            try { Directory.Delete(DossierInstallation); }
            catch { Natif.MoveFileEx(DossierInstallation, null, Natif.MOVEFILE_DELAY_UNTIL_REBOOT); }
        }
    }

    /// <summary>
    /// Processus LocalSystem : il est en Session 0, sans bureau ni accès à l'entrée clavier.
    /// Il ne peut pas capter l'écran. Il ne fait donc que :
    ///   - surveiller la session interactive ;
    ///   - y lancer un agent (le même exe, en mode --hote) avec le jeton du service ;
    ///   - relayer le Ctrl+Alt+Suppr pour le technicien.
    /// </summary>
    internal class ServiceAgent : ServiceBase
    {
        /// <summary>
        /// Setting _reveil cuts the watch loop's 3 s wait short, on stop or on a session change.
        /// </summary>
        private readonly AutoResetEvent _reveil = new AutoResetEvent(false);
        /// <summary>
        /// Read by both worker threads and written by the service thread; volatile lets a stop be
        /// seen without a lock.
        /// </summary>
        private volatile bool _actif;
        private Process _hote;
        /// <summary>
        /// 0xFFFFFFFF means no copy has been launched yet; the loop never stores that value,
        /// because it also means there is no console session.
        /// </summary>
        private uint _sessionHote = 0xFFFFFFFF;
        /// <summary>
        /// The auto-reset event that DemanderSas sets; each Set releases a single wait.
        /// </summary>
        private EventWaitHandle _sas;

        public ServiceAgent()
        {
            ServiceName = Agent.NomService;
            CanStop = true;
            CanShutdown = true;
            // Session change notifications wake the watch loop at once instead of waiting for its
            // timeout.
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            _actif = true;
            bool cree;
            // Creates the global event, or opens it if it already exists.
            _sas = new EventWaitHandle(false, EventResetMode.AutoReset, Agent.EvenementSas, out cree);
            // Both loops run on background threads, so OnStart returns to the service manager at
            // once.
            new Thread(Surveiller) { IsBackground = true, Name = "surveillance" }.Start();
            new Thread(AttendreSas) { IsBackground = true, Name = "sas" }.Start();
        }

        protected override void OnStop()
        {
            // Clearing _actif before setting _reveil makes the woken loop exit instead of
            // launching again.
            _actif = false;
            _reveil.Set();
            Tuer();
        }

        /// <summary>
        /// A system shutdown runs the same steps as a stop.
        /// </summary>
        protected override void OnShutdown() { OnStop(); }

        protected override void OnSessionChange(SessionChangeDescription d) { _reveil.Set(); }

        private void Surveiller()
        {
            while (_actif)
            {
                try
                {
                    // 0xFFFFFFFF means no console session, for example during a switch; the
                    // current copy is then left alone.
                    uint session = Natif.WTSGetActiveConsoleSessionId();
                    if (session != 0xFFFFFFFF)
                    {
                        // Relaunch when there is no copy, when it has exited, or when the console
                        // moved: a switch from session 1 to session 2 kills the copy in 1 and
                        // starts one in 2.
                        if (_hote == null || _hote.HasExited || session != _sessionHote)
                        {
                            Tuer();
                            // Lancer returns null on failure; _hote stays null, so the next pass
                            // tries again.
                            _hote = Lancer(session);
                            _sessionHote = session;
                            // A stop that came during the launch has already run Tuer, so this
                            // copy is killed here.
                            if (!_actif) Tuer();
                        }
                    }
                }
                catch { }
                _reveil.WaitOne(3000);
            }
        }

        private void AttendreSas()
        {
            while (_actif)
            {
                try
                {
                    // The 1 s timeout lets the loop notice _actif going false; a thrown error
                    // pauses 1 s so the loop does not spin.
                    if (_sas.WaitOne(1000))
                        Natif.SendSAS(false); // false = appel depuis un service, pas de l'utilisateur
                }
                catch { Thread.Sleep(1000); }
            }
        }

        private void Tuer()
        {
            // Errors are ignored, and the reference is cleared in every case, so the next watch
            // pass starts a fresh copy.
            try { if (_hote != null && !_hote.HasExited) { _hote.Kill(); _hote.WaitForExit(3000); } }
            catch { }
            _hote = null;
        }

        /// <summary>Lance l'agent dans la session donnée avec une copie du jeton du service.</summary>
        private static Process Lancer(uint session)
        {
            IntPtr jetonSuj, jetonPrim = IntPtr.Zero, env = IntPtr.Zero;
            // The source is the service's own token, so the launched copy runs under the service
            // account, not as the logged-on user.
            if (!Natif.OpenProcessToken(Natif.GetCurrentProcess(), Natif.TOKEN_ALL_ACCESS, out jetonSuj)) return null;
            try
            {
                // CreateProcessAsUser needs a primary token, and the session ID can be changed on
                // this duplicate without changing the service's own token.
                if (!Natif.DuplicateTokenEx(jetonSuj, Natif.MAXIMUM_ALLOWED, IntPtr.Zero,
                        Natif.SecurityImpersonation, Natif.TokenPrimary, out jetonPrim)) return null;
                // Moves the duplicate into the target session; 4 is the size of the uint session
                // ID.
                if (!Natif.SetTokenInformation(jetonPrim, Natif.TokenSessionId, ref session, 4)) return null;

                // The environment is built from the duplicate; if this fails, env stays
                // IntPtr.Zero and the cleanup skips it.
                Natif.CreateEnvironmentBlock(out env, jetonPrim, false);
                var si = new Natif.STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(Natif.STARTUPINFO));
                // The interactive window station and default desktop of that session, where the
                // copy gets a usable desktop.
                si.lpDesktop = "winsta0\\default";

                Natif.PROCESS_INFORMATION pi;
                string exe = System.Windows.Forms.Application.ExecutablePath;
                // The same exe with --hote and no console window; CREATE_UNICODE_ENVIRONMENT
                // matches the Unicode block from CreateEnvironmentBlock.
                if (!Natif.CreateProcessAsUser(jetonPrim, exe, "\"" + exe + "\" --hote",
                        IntPtr.Zero, IntPtr.Zero, false,
                        Natif.CREATE_NO_WINDOW | Natif.CREATE_UNICODE_ENVIRONMENT,
                        env, Path.GetDirectoryName(exe), ref si, out pi)) return null;
                // The native handles are closed and a Process object is opened by ID; if the copy
                // exits in between, GetProcessById throws and the watch loop catches it.
                Natif.CloseHandle(pi.hThread);
                Natif.CloseHandle(pi.hProcess);
                return Process.GetProcessById(pi.dwProcessId);
            }
            finally
            {
                // Runs on every path, including the early null returns.
                if (env != IntPtr.Zero) Natif.DestroyEnvironmentBlock(env);
                if (jetonPrim != IntPtr.Zero) Natif.CloseHandle(jetonPrim);
                Natif.CloseHandle(jetonSuj);
            }
        }
    }
}
