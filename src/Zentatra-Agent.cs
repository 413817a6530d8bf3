// Zentatra — Accès à distance
// Agent Windows (fournisseur).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zentatra
{
    // Connexion WebSocket persistante vers le serveur : un tube duplex par lequel
    // circulent les messages JSON et les paquets binaires.
    internal class Connexion
    {
        /// <summary>
        /// Only read here; every reconnection attempt parses it again into a new Uri.
        /// </summary>
        private readonly string url;
        /// <summary>
        /// Called again on every connection attempt, so the greeting is rebuilt each time and can
        /// carry current values after a reconnect.
        /// </summary>
        private readonly Func<Dictionary<string, object>> bonjour;
        /// <summary>
        /// Replaced on every reconnection. Senders copy it under the send lock and check its state,
        /// so a send made while the link is down returns false.
        /// </summary>
        private ClientWebSocket ws;
        /// <summary>
        /// Serializes every send, because the capture thread, the stats timer and message handlers
        /// can all write to the same socket, and a ClientWebSocket allows only one send at a time.
        /// </summary>
        private readonly object verrouEnvoi = new object();
        /// <summary>
        /// The 64 MiB limit applies to both serializing and deserializing, so large JSON messages
        /// are not rejected by the serializer's smaller default limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>
        /// Raised on the connection thread only for text that parses as a JSON object with a "t"
        /// key. Exceptions thrown by handlers are swallowed so they cannot end the read loop.
        /// </summary>
        public event Action<Dictionary<string, object>> Message;   // tout message JSON entrant
        public event Action<byte[]> Binaire;                        // tout message binaire entrant
        /// <summary>
        /// Raised with true on each "ok" reply from the server, and with false after every
        /// connection attempt ends, including attempts that never opened.
        /// </summary>
        public event Action<bool> EtatChange;                      // connecté / déconnecté
        /// <summary>
        /// Becomes true only when the server answers "ok", not when the socket opens.
        /// </summary>
        public bool Connecte { get; private set; }

        public Connexion(string url, Func<Dictionary<string, object>> bonjour)
        {
            this.url = url; this.bonjour = bonjour;
            // Adds TLS 1.2 to the enabled protocols without removing the others, for wss
            // addresses. Any failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // Tourne toujours en arrière-plan : reconnexion automatique sans fin.
        public void Demarrer()
        {
            // A background thread, so it never keeps the process alive. No method stops it.
            new Thread(Boucle) { IsBackground = true, Name = "Zentatra-connexion" }.Start();
        }

        /// <summary>
        /// Each pass creates a new socket, connects, greets and reads until the link closes. Every
        /// failure is caught, and the next attempt comes three seconds later with no backoff.
        /// </summary>
        private void Boucle()
        {
            while (true)
            {
                try
                {
                    // A new instance on every pass, because a closed or faulted ClientWebSocket
                    // cannot connect again.
                    ws = new ClientWebSocket();
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    // Wait() blocks the thread. A refused or failed connection throws an
                    // AggregateException, which the empty catch absorbs before the retry.
                    ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait();
                    // The greeting goes out before the first read, so the server identifies the
                    // agent before it sends anything.
                    EnvoyerJson(bonjour());            // se présenter
                    // Returns on a Close frame or when the socket leaves the Open state. A receive
                    // error throws into the catch below.
                    Lire();                            // bloque jusqu'à la fermeture
                }
                catch { }
                finally
                {
                    // Every attempt ends by raising false, so listeners get a disconnection signal
                    // every three seconds while the server stays unreachable.
                    Connecte = false; Signaler(false);
                    try { ws.Dispose(); } catch { }
                }
                Thread.Sleep(3000);                    // pause avant de retenter
            }
        }

        private void Lire()
        {
            // Messages larger than 256 KiB arrive in several chunks, which are appended to flux
            // until EndOfMessage. For example, a 600 KiB frame takes three reads.
            var tampon = new byte[256 * 1024];
            var flux = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None).Result;
                if (r.MessageType == WebSocketMessageType.Close) return;
                flux.Write(tampon, 0, r.Count);
                if (!r.EndOfMessage) continue;             // message fragmenté : attendre la suite
                var charge = flux.ToArray();
                // Resets the stream so the next message starts empty. ToArray has already copied
                // the bytes.
                flux.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    Dictionary<string, object> m = null;
                    // Invalid JSON, or JSON that is not an object, leaves m null, and the message
                    // is dropped without notice.
                    try { m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(charge)); } catch { }
                    if (m != null && m.ContainsKey("t"))
                    {
                        // The connected state and EtatChange(true) come before the Message
                        // handlers see the "ok" reply. A repeated "ok" raises the event again.
                        if (Texte(m, "t") == "ok") { Connecte = true; Signaler(true); }
                        try { if (Message != null) Message(m); } catch { }
                    }
                }
                else
                {
                    // A binary payload is handed over whole, after all of its fragments have been
                    // joined.
                    try { if (Binaire != null) Binaire(charge); } catch { }
                }
            }
        }

        private void Signaler(bool ok)
        {
            try { if (EtatChange != null) EtatChange(ok); } catch { }
        }

        // Envoi d'un message JSON (le verrou évite de mêler deux fils sur le même tube).
        public bool EnvoyerJson(Dictionary<string, object> m)
        {
            return EnvoyerBrut(Encoding.UTF8.GetBytes(json.Serialize(m)), WebSocketMessageType.Text);
        }

        public bool EnvoyerBinaire(byte[] donnees)
        {
            return EnvoyerBrut(donnees, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// Returns false instead of throwing when no socket is open or the send fails, so callers
        /// can treat false as a lost link.
        /// </summary>
        private bool EnvoyerBrut(byte[] d, WebSocketMessageType type)
        {
            lock (verrouEnvoi)
            {
                try
                {
                    var s = ws;
                    if (s == null || s.State != WebSocketState.Open) return false;
                    // Each call sends one complete message. Wait() holds the lock until the send
                    // finishes, so a slow network delays every other sender.
                    s.SendAsync(new ArraySegment<byte>(d), type, true, CancellationToken.None).Wait();
                    return true;
                }
                catch { return false; }
            }
        }

        // --- Lecture tolérante des champs d'un message -------------------------------------
        public static string Texte(Dictionary<string, object> m, string cle)
        {
            // Missing keys and null values give null. Any other value goes through
            // Convert.ToString, so a number such as 3 gives "3".
            object v; return m.TryGetValue(cle, out v) && v != null ? Convert.ToString(v) : null;
        }
        public static double Nombre(Dictionary<string, object> m, string cle, double defaut)
        {
            object v;
            if (!m.TryGetValue(cle, out v) || v == null) return defaut;
            // Invariant culture makes "2.5" parse the same way on any locale. Values that cannot
            // be converted return the default.
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); } catch { return defaut; }
        }
        public static bool Booleen(Dictionary<string, object> m, string cle)
        {
            // True only for a real boolean true. The string "true" and the number 1 both give
            // false.
            object v; return m.TryGetValue(cle, out v) && v is bool && (bool)v;
        }
        public static Dictionary<string, object> Msg(string t, params object[] cv)
        {
            var m = new Dictionary<string, object>(); m["t"] = t;
            // Reads the arguments as key/value pairs, and a trailing odd argument is ignored. A
            // repeated key keeps the last value, and a key that is not a string throws. For
            // example, Msg("stats","fps",12.5) gives {"t":"stats","fps":12.5}.
            for (int i = 0; i + 1 < cv.Length; i += 2) m[(string)cv[i]] = cv[i + 1];
            return m;
        }
    }

    // Capture d'écran adaptative : l'agent capture, compare et envoie un paquet de tuiles
    // codées en JPEG ; le poste confirme par un accusé de réception, ce qui cadence la
    // boucle au rythme du réseau réel.
    internal class Capture
    {
        /// <summary>
        /// Side of a comparison tile in scaled pixels. It is also the margin that lets a cursor
        /// partly off the top or left edge still be drawn.
        /// </summary>
        private const int TUILE = 64;

        private readonly Connexion cnx;
        private readonly ImageCodecInfo jpeg;
        private Thread fil;
        private volatile bool actif;
        /// <summary>
        /// Set by mode, screen and desktop changes, and by Demarrer. CapturerImage clears it when
        /// it builds the next packet.
        /// </summary>
        private volatile bool forcer = true;       // prochain paquet = trame complète
        /// <summary>
        /// True from just before a packet is sent until Ack arrives or the 4-second timeout passes.
        /// While it is set, the loop sends nothing else.
        /// </summary>
        private volatile bool enVol;
        private readonly AutoResetEvent ackRecu = new AutoResetEvent(false);

        /// <summary>
        /// -1 selects the whole virtual screen. ZoneDe treats any index out of range the same way.
        /// </summary>
        private volatile int ecran;                // index dans Screen.AllScreens
        /// <summary>
        /// Rewritten at every capture, so it always matches the screen rectangle of the last image,
        /// in which the viewer's coordinates are expressed.
        /// </summary>
        public Rectangle Zone { get; private set; } // zone servie : ses coordonnées font foi
        private volatile string qualite = "auto";
        /// <summary>
        /// Ensures the inaccessible-screen message is sent only once for a run of failed captures.
        /// It is cleared by the next successful copy.
        /// </summary>
        private bool ecranSecuriseSignale;
        private string dernierBureau;

        /// <summary>
        /// Three rotating buffers. precedente holds the last sent scaled frame used for comparison,
        /// libre is a spare scaled buffer, and bruteCache is the native-resolution copy. Reusing
        /// them avoids allocating bitmaps on every frame.
        /// </summary>
        private Bitmap precedente;
        private Bitmap libre;
        private Bitmap bruteCache;

        /// <summary>
        /// The cursor handle whose hotspot is cached in pointChaud, so GetIconInfo runs only when
        /// the cursor shape changes.
        /// </summary>
        private IntPtr dernierCurseur = IntPtr.Zero;
        private Point pointChaud;

        // Latence estimée par la durée aller-retour des envois (EWMA côté agent).
        private readonly Stopwatch horloge = Stopwatch.StartNew();
        /// <summary>
        /// 0 means no measurement yet. It is written by Ack and read by the capture thread and the
        /// stats timer.
        /// </summary>
        private double latence;                    // ms, vu de l'agent (aller-retour mesuré)

        public Capture(Connexion cnx)
        {
            this.cnx = cnx;
            // Keeps the last encoder with the JPEG MIME type. If there is none, jpeg stays null.
            foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jpeg = c;
            ecran = IndexPrincipal();
            Zone = ZoneDe(ecran);
        }

        #region Cycle de vie

        /// <summary>
        /// Does nothing if capture is already running. Otherwise it resets the state so the first
        /// packet is a full frame and no stale acknowledgement wait remains.
        /// </summary>
        public void Demarrer()
        {
            if (actif) return;
            // The thread of an earlier run leaves its loop before a new one takes the bitmaps.
            if (fil != null) fil.Join();
            actif = true; forcer = true; enVol = false;
            images = 0; octets = 0; latence = 0;
            debutStats = horloge.Elapsed.TotalMilliseconds;
            fil = new Thread(Boucle) { IsBackground = true, Name = "Zentatra-capture" };
            fil.Start();
            if (minuteurStats != null) minuteurStats.Dispose();
            // Stats go out every 2 seconds, the first after 2 seconds. Any previous timer is
            // disposed first so only one is ever running.
            minuteurStats = new System.Threading.Timer(EnvoyerStats, null, 2000, 2000);
        }

        public void Arreter()
        {
            // Setting ackRecu wakes a loop waiting for an acknowledgement, so it sees actif false.
            // The capture thread disposes its own bitmaps, and this method does not wait for it.
            actif = false;
            ackRecu.Set();
            if (minuteurStats != null) { minuteurStats.Dispose(); minuteurStats = null; }
        }

        // Accusé de réception : le poste a posé les tuiles ; on peut repartir.
        public void Ack()
        {
            // Only measures when a packet is outstanding. The smoothing weights new samples at
            // 20%: with a latency of 100 ms and a new sample of 200 ms, the result is 120 ms.
            if (enVol && envoiMs > 0)
            {
                double mesure = horloge.Elapsed.TotalMilliseconds - envoiMs;
                latence = latence <= 0 ? mesure : latence * 0.8 + mesure * 0.2;
            }
            // Also clears an acknowledgement that arrived when no packet was outstanding.
            enVol = false;
            ackRecu.Set();
        }

        public string Mode { get { return qualite; } }

        // L'opérateur choisit un MODE (et optionnellement un plafond de FPS).
        public void Qualite(string mode, int fps)
        {
            // Any unknown mode name becomes "auto".
            qualite = mode == "eco" || mode == "equilibre" || mode == "hd" ? mode : "auto";
            // 0 or less removes the cap. Other values are clamped to 5..60, so 3 becomes 5, 100
            // becomes 60 and 24 stays 24.
            fpsMax = fps <= 0 ? 0 : Math.Max(5, Math.Min(60, fps));
            forcer = true;            // changement de mode : on repart d'une trame complète
        }

        // Correspondance avec les anciens paramètres (portail fixe v1) pour rester poli.
        public void QualiteV1(string q)
        {
            // "haute" maps to hd, "rapide" to eco and anything else to auto. Any fps cap is
            // removed.
            Qualite(q == "haute" ? "hd" : q == "rapide" ? "eco" : "auto", 0);
        }
        private volatile int fpsMax;               // 0 = piloté par le mode

        private int FpsCible()
        {
            // The operator's cap wins over the mode. For example, eco with no cap gives 8 fps,
            // which the loop turns into a 125 ms period.
            if (fpsMax > 0) return fpsMax;
            switch (qualite)
            {
                case "eco": return 8;
                case "equilibre": return 15;
                case "hd": return 30;
                default: return 20;            // auto
            }
        }

        // Échelle de capture : en automatique, on dégrade le côté quand la latence grimpe.
        private double Echelle(int largeur)
        {
            // Read once, so both thresholds use the same value while Ack updates it from another
            // thread.
            double l = latence;
            switch (qualite)
            {
                case "eco": return largeur > 1600 ? 0.5 : 0.6;
                case "equilibre": return largeur > 2600 ? 0.75 : 1.0;
                case "hd": return 1.0;
            }
            // In auto the scale follows latency bands. With a 3840-pixel width and 200 ms latency
            // the scale is 0.6, so the image is 2304 wide. With 1920 pixels and 500 ms it is 0.65,
            // so 1248 wide.
            if (l < 150) return largeur > 2600 ? 0.75 : 1.0;
            if (l < 400) return largeur > 2600 ? 0.6 : 0.8;
            return largeur > 2600 ? 0.5 : 0.65;
        }

        // JPEG plus souple en mode fluide : à débit égal, des tuiles fraîches valent mieux
        // que des tuiles nettes (l'opérateur a besoin de voir bouger, pas de zoomer).
        private long QualiteJpeg()
        {
            switch (qualite)
            {
                case "eco": return 40;
                case "equilibre": return 65;
                case "hd": return 85;
            }
            // In auto, below 150 ms gives 70, below 400 ms gives 55 and anything slower gives 45.
            // With no measurement yet, latency is 0, so quality is 70.
            return latence < 150 ? 70 : latence < 400 ? 55 : 45;
        }

        // Statistiques d'observation, toutes les 2 secondes (jamais dans la boucle).
        private long octets;
        private int images;
        private double debutStats;
        private double envoiMs;                    // horloge de l'envoi en vol (0 = aucun)
        private volatile int derniereL, derniereH;
        private System.Threading.Timer minuteurStats;

        /// <summary>
        /// Runs on a thread-pool timer. Interlocked.Exchange reads and resets the counters
        /// atomically against the increments made in the capture loop.
        /// </summary>
        private void EnvoyerStats(object etat)
        {
            if (!actif) return;
            double maintenant = horloge.Elapsed.TotalMilliseconds;
            // The 1 ms floor avoids dividing by zero. For example, 30 images and 512000 bytes over
            // 2000 ms report 15 fps and 250 KiB/s.
            double duree = Math.Max(1, maintenant - debutStats) / 1000.0;
            int n = Interlocked.Exchange(ref images, 0);
            long o = Interlocked.Exchange(ref octets, 0);
            debutStats = maintenant;
            var m = Connexion.Msg("stats",
                "fps", Math.Round(n / duree, 1), "koS", Math.Round(o / 1024.0 / duree, 1),
                "l", derniereL, "h", derniereH, "mode", qualite);
            // Latency is included only once at least one acknowledgement has been measured.
            if (latence > 0) m["latenceMs"] = (int)Math.Round(latence);
            cnx.EnvoyerJson(m);
        }

        #endregion

        #region Écrans

        public void ChoisirEcran(int i)
        {
            var ecrans = Screen.AllScreens;
            // A valid index selects that monitor. -1 selects the whole virtual screen, but only
            // when there are several monitors. Anything else falls back to the primary, so -1 on a
            // single monitor gives the primary index.
            ecran = (i >= 0 && i < ecrans.Length) ? i : (i == -1 && ecrans.Length > 1 ? -1 : IndexPrincipal());
            Zone = ZoneDe(ecran);
            // The old comparison reference belongs to another area, so the next packet must be
            // complete.
            forcer = true;
        }

        public int EcranActuel { get { return ecran; } }

        public static int IndexPrincipal()
        {
            Screen[] ecrans = Screen.AllScreens;
            // Returns the first monitor flagged as primary, or 0 if none is flagged.
            for (int i = 0; i < ecrans.Length; i++) if (ecrans[i].Primary) return i;
            return 0;
        }

        private static Rectangle ZoneDe(int i)
        {
            Screen[] ecrans = Screen.AllScreens;
            // The virtual screen can start at negative coordinates when a monitor sits left of or
            // above the primary.
            return (i >= 0 && i < ecrans.Length) ? ecrans[i].Bounds : SystemInformation.VirtualScreen;
        }

        public List<object> ListeEcrans()
        {
            var liste = new List<object>();
            Screen[] ecrans = Screen.AllScreens;
            Dictionary<string, string> noms = Natif.NomsEcrans();
            for (int i = 0; i < ecrans.Length; i++)
            {
                var e = new Dictionary<string, object>();
                string nom;
                // The empty string replaces a null device name because TryGetValue throws on a
                // null key. A name that is not found leaves nom null.
                noms.TryGetValue(ecrans[i].DeviceName ?? "", out nom);
                e["i"] = i; e["l"] = ecrans[i].Bounds.Width; e["h"] = ecrans[i].Bounds.Height;
                e["principal"] = ecrans[i].Primary;
                // Labels are numbered from 1, and the name is added only when one was found.
                e["nom"] = "Écran " + (i + 1) + (string.IsNullOrEmpty(nom) ? "" : " — " + nom);
                liste.Add(e);
            }
            return liste;
        }

        #endregion

        #region Boucle de prise de vue

        private void Boucle()
        {
            // Cadence bornée par FpsCible(), rythmée par l'accusé de réception.
            DateTime prochain = DateTime.MinValue;
            // prochain starts at DateTime.MinValue, so the first computed wait is hugely negative
            // and the first capture does not sleep.
            while (actif)
            {
                try
                {
                    if (enVol)                       // l'envoi précédent n'est pas encore posé
                    {
                        // Waits up to 4 s for the viewer. On timeout enVol is cleared so one lost
                        // acknowledgement cannot stall capture. Either way the loop restarts to
                        // check actif again.
                        if (!ackRecu.WaitOne(4000)) enVol = false;   // pas d'accusé : on reprend
                        continue;
                    }
                    // Attente pour respecter la cadence cible depuis la capture précédente.
                    int periode = 1000 / FpsCible();
                    // The elapsed time covers the capture, encoding, send and acknowledgement
                    // wait, so slow round trips use up the period. For example, with a 50 ms
                    // period and 30 ms already spent, the loop sleeps 20 ms; at 60 ms it sleeps
                    // none.
                    int attend = periode - (int)(DateTime.UtcNow - prochain).TotalMilliseconds;
                    if (attend > 0) Thread.Sleep(attend);
                    prochain = DateTime.UtcNow;
                    if (!actif) break;

                    // Changement de bureau (écran sécurisé affiché / quitté) : on repart
                    // d'une trame complète.
                    string bureau = Bureau.Suivre();
                    // A null result is ignored. Any new value forces a full frame.
                    if (bureau != null && bureau != dernierBureau) { dernierBureau = bureau; forcer = true; }

                    byte[] paquet = CapturerImage();
                    // null means either nothing changed or the screen could not be copied.
                    if (paquet == null) continue;
                    // The timestamp and enVol are set before sending, so an acknowledgement
                    // arriving immediately is not discarded by Ack.
                    envoiMs = horloge.Elapsed.TotalMilliseconds;
                    enVol = true;
                    // On a failed send, enVol is cleared and the loop pauses 500 ms before trying
                    // again with a full frame, since the reference already holds the unsent image.
                    if (!cnx.EnvoyerBinaire(paquet)) { enVol = false; forcer = true; Thread.Sleep(500); continue; }
                    Interlocked.Increment(ref images);
                    Interlocked.Add(ref octets, paquet.Length);
                    // Reads back the width and height that BinaryWriter wrote little-endian in
                    // bytes 1 to 4 of the header.
                    derniereL = paquet[1] | (paquet[2] << 8); derniereH = paquet[3] | (paquet[4] << 8);
                }
                catch (Exception) { Thread.Sleep(300); }
            }
            // The bitmaps are used only by this thread, so they are released here after the loop
            // ends.
            if (precedente != null) { precedente.Dispose(); precedente = null; }
            if (libre != null) { libre.Dispose(); libre = null; }
            if (bruteCache != null) { bruteCache.Dispose(); bruteCache = null; }
        }

        // Retourne le paquet binaire à envoyer, ou null (rien à envoyer cette fois).
        private byte[] CapturerImage()
        {
            // Recomputed for every frame, so resolution or layout changes are picked up without
            // restarting.
            Rectangle z = ZoneDe(ecran);
            // La zone suit l'écran réel : les coordonnées des clics viennent de cette image.
            Zone = z;
            double s = Echelle(z.Width);
            // For example, 1920×1080 at a scale of 0.8 gives 1536×864. The floor of 1 keeps bitmap
            // sizes valid.
            int W = Math.Max(1, (int)(z.Width * s)), H = Math.Max(1, (int)(z.Height * s));
            long qual = QualiteJpeg();

            // Brute à résolution NATIVE (cache), puis rendu mis à l'échelle.
            if (bruteCache != null && (bruteCache.Width != z.Width || bruteCache.Height != z.Height))
            {
                // The native buffer is rebuilt only when the screen size changes.
                bruteCache.Dispose();
                bruteCache = null;
            }
            if (bruteCache == null)
                bruteCache = new Bitmap(z.Width, z.Height, PixelFormat.Format32bppRgb);
            var brute = bruteCache;
            using (Graphics g = Graphics.FromImage(brute))
            {
                try
                {
                    // A copy failure, such as a screen that cannot be read, goes to the catch, and
                    // no packet is sent.
                    g.CopyFromScreen(z.X, z.Y, 0, 0, z.Size, CopyPixelOperation.SourceCopy);
                    ecranSecuriseSignale = false;
                }
                catch (Exception)
                {
                    // The wording depends on Bureau.Actif, and the message is sent only once until
                    // a copy succeeds.
                    if (!ecranSecuriseSignale)
                    {
                        ecranSecuriseSignale = true;
                        cnx.EnvoyerJson(Connexion.Msg("info", "s",
                            Bureau.Actif
                                ? "Écran sécurisé momentanément inaccessible, nouvel essai…"
                                : "Le poste affiche un écran sécurisé (UAC ou verrouillage) : l’utilisateur doit le valider lui-même en mode QS."));
                    }
                    Thread.Sleep(500);
                    return null;
                }
                // The cursor is drawn on the native image before scaling, so it scales with the
                // screen.
                DessinerCurseur(g, z);              // le curseur natif n'est pas dans l'image d'écran
            }

            // Rendu mis à l'échelle dans le tampon libre.
            if (libre != null && (libre.Width != W || libre.Height != H)) { libre.Dispose(); libre = null; }
            // The spare buffer is reused only when it has the target size. libre is nulled because
            // nouvelle now owns it, and it goes back only on the unchanged path or through the
            // swap below.
            Bitmap nouvelle = libre ?? new Bitmap(W, H, PixelFormat.Format32bppRgb); libre = null;
            using (Graphics g = Graphics.FromImage(nouvelle))
            {
                if (W == z.Width && H == z.Height)
                {
                    // SourceCopy overwrites the pixels already in the reused buffer instead of
                    // blending with them.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImageUnscaled(brute, 0, 0);
                }
                else
                {
                    // SourceCopy : le tampon est réutilisé ; sans cela, GDI+ mélange l'image
                    // avec le contenu précédent du tampon (effet "fantôme").
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(brute, new Rectangle(0, 0, W, H));
                }
            }

            List<Rectangle> zones;
            // The comparison needs two images of the same size, so the first frame, a forced frame
            // or a new scaled size sends the whole image as one zone.
            bool complete = forcer || precedente == null || precedente.Width != W || precedente.Height != H;
            forcer = false;
            if (complete)
                zones = new List<Rectangle> { new Rectangle(0, 0, W, H) };
            else
            {
                zones = Differences(precedente, nouvelle);
                // On an unchanged screen the new buffer becomes the spare again, the reference
                // stays as it was and nothing is sent.
                if (zones.Count == 0) { libre = nouvelle; return null; }   // écran inchangé
            }

            // La précédente redevient libre ; la nouvelle devient la référence.
            if (precedente != null) libre = precedente;
            // After the swap at most three bitmaps exist, and precedente always holds the last
            // image sent.
            precedente = nouvelle;

            var qp = new EncoderParameters(1);
            qp.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qual);
            using (qp)
            using (var flux = new MemoryStream())
            using (var sortie = new BinaryWriter(flux))
            {
                // Layout: a version byte, then ushort W and ushort H, then for each zone a ushort
                // X, a ushort Y, a uint JPEG length and the JPEG bytes, all little-endian. A
                // single full zone therefore costs 5 + 8 header bytes plus its JPEG.
                sortie.Write((byte)1);                       // version du paquet
                sortie.Write((ushort)W); sortie.Write((ushort)H);
                using (var morceau = new MemoryStream())
                {
                    foreach (Rectangle zone in zones)
                    {
                        // Resets the reused stream, so each zone's JPEG starts at offset 0.
                        morceau.SetLength(0);
                        // Each zone is copied into its own 24-bit bitmap and encoded as an
                        // independent JPEG.
                        using (Bitmap sous = nouvelle.Clone(zone, PixelFormat.Format24bppRgb))
                            sous.Save(morceau, jpeg, qp);
                        sortie.Write((ushort)zone.X); sortie.Write((ushort)zone.Y);
                        sortie.Write((uint)morceau.Length);
                        // GetBuffer avoids a copy, and only the first Length bytes are written.
                        sortie.Write(morceau.GetBuffer(), 0, (int)morceau.Length);
                    }
                }
                sortie.Flush();
                // Coordinates and sizes are written as ushort, so they must stay at or below
                // 65535.
                return flux.ToArray();
            }
        }

        /// <summary>
        /// Copies the visible cursor into the captured image using its hotspot.
        /// </summary>
        private void DessinerCurseur(Graphics g, Rectangle z)
        {
            var info = new Natif.CURSORINFO();
            // cbSize must hold the structure size before GetCursorInfo fills it.
            info.cbSize = Marshal.SizeOf(typeof(Natif.CURSORINFO));
            if (!Natif.GetCursorInfo(ref info)) return;
            // A hidden cursor, or one without a handle, is not drawn.
            if ((info.flags & Natif.CURSOR_SHOWING) == 0 || info.hCursor == IntPtr.Zero) return;
            if (info.hCursor != dernierCurseur)
            {
                Natif.ICONINFO ii;
                if (Natif.GetIconInfo(info.hCursor, out ii))
                {
                    pointChaud = new Point(ii.xHotspot, ii.yHotspot);
                    // GetIconInfo hands back bitmaps that the caller must delete. Only the hotspot
                    // is kept.
                    if (ii.hbmMask != IntPtr.Zero) Natif.DeleteObject(ii.hbmMask);
                    if (ii.hbmColor != IntPtr.Zero) Natif.DeleteObject(ii.hbmColor);
                }
                dernierCurseur = info.hCursor;
            }
            // Converts to zone coordinates and subtracts the hotspot to get the icon's top-left
            // corner. For example, a cursor at (2000,300) on a zone starting at X=1920 with
            // hotspot (0,0) lands at (80,300).
            int x = info.pt.X - z.X - pointChaud.X, y = info.pt.Y - z.Y - pointChaud.Y;
            // Skips cursors entirely outside the zone. Up to TUILE pixels beyond the top or left
            // edge are still drawn so a partly visible cursor appears.
            if (x < -TUILE || y < -TUILE || x > z.Width || y > z.Height) return;
            // The device context must be released before the Graphics object is used again.
            IntPtr hdc = g.GetHdc();
            try { Natif.DrawIconEx(hdc, x, y, info.hCursor, 0, 0, 0, IntPtr.Zero, Natif.DI_NORMAL); }
            finally { g.ReleaseHdc(hdc); }
        }

        // Différences par memcmp, ligne à ligne, tuile par tuile (alignement 32 bits
        // conservé) ; les tuiles modifiées contiguës d'une même rangée sont regroupées.
        private static List<Rectangle> Differences(Bitmap a, Bitmap b)
        {
            var zones = new List<Rectangle>();
            Rectangle plein = new Rectangle(0, 0, b.Width, b.Height);
            // Both bitmaps have the same size and format, so da.Stride also gives the row offsets
            // in db.
            BitmapData da = a.LockBits(plein, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            BitmapData db = b.LockBits(plein, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Tile counts round up. For example, a width of 1250 gives 20 columns, the last
                // one 34 pixels wide.
                int tw = (b.Width + TUILE - 1) / TUILE, th = (b.Height + TUILE - 1) / TUILE;
                for (int tj = 0; tj < th; tj++)
                {
                    int y0 = tj * TUILE, h = Math.Min(TUILE, b.Height - y0);
                    int debut = -1;                      // suite de tuiles modifiées (horizontal)
                    // The extra pass at ti == tw never differs, so it closes a run that reaches
                    // the last column.
                    for (int ti = 0; ti <= tw; ti++)
                    {
                        bool diff = false;               // sentinelle à ti == tw : clôt le run
                        if (ti < tw)
                        {
                            int x0 = ti * TUILE, w = Math.Min(TUILE, b.Width - x0);
                            nuint octets = (nuint)(w * 4);
                            // Stops comparing a tile at its first differing row.
                            for (int y = y0; y < y0 + h && !diff; y++)
                            {
                                long ligne = (long)y * da.Stride + x0 * 4;   // long : pas d'overflow pour les images géantes
                                if (Natif.memcmp(new IntPtr((long)da.Scan0 + ligne),
                                                 new IntPtr((long)db.Scan0 + ligne), octets) != 0) diff = true;
                            }
                        }
                        // Changed tiles next to each other in one row merge. For example, tiles 3,
                        // 4 and 5 changed give one rectangle at x=192, 192 wide.
                        if (diff && debut < 0) debut = ti;
                        else if (!diff && debut >= 0)
                        {
                            int gx = debut * TUILE;
                            // At the right edge the width is clamped so a partial last tile does
                            // not run past the image.
                            zones.Add(new Rectangle(gx, y0, Math.Min(ti * TUILE, b.Width) - gx, h));
                            debut = -1;
                        }
                    }
                }
            }
            finally { a.UnlockBits(da); b.UnlockBits(db); }
            // Zones come out ordered from top to bottom, then from left to right within each tile
            // row.
            return zones;
        }

        #endregion
    }
}
