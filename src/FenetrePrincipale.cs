/*
 * Draws the agent's two hand-painted windows on top of FenetreK: a main window and a timed consent
 * dialog. The main window keeps the ID, the password and the QS state in fields that outside code
 * sets through Id, MotDePasse and DefinirEtat. Each setter restarts a Tween and calls Maj, which
 * invalidates the window so Dessiner repaints using the tween values. Clicks arrive through
 * Zone.Clic delegates. The consent dialog starts its countdown in OnShown, closes itself on a
 * click, on Escape or when time runs out, and leaves the outcome in Accepte and Expire.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zentatra
{
	/// <summary>Fenêtre principale de Zentatra Agent : l'ID et le mot de passe du poste, l'état de la QS, les actions.</summary>
	class FenetrePrincipale : FenetreK
	{
		/// <summary>
		/// id starts as nine zeros so IdFormate already groups it before a real ID arrives; an
		/// empty mdp makes DessinerTexteMdp draw nothing.
		/// </summary>
		string id = "000000000", mdp = "";
		/// <summary>
		/// Previous password, drawn fading out while fonduMdp runs; null means there is no outgoing
		/// text to draw.
		/// </summary>
		string ancienMdp;
		EtatQS etat = EtatQS.Connexion;
		/// <summary>
		/// Colour of the previous state, blended toward the current state's colour by fonduEtat.V
		/// in Dessiner.
		/// </summary>
		Color couleurAvant = Theme.Ambre;
		/// <summary>
		/// Dessiner reads this to compute the elapsed time, so callers must set it before switching
		/// to Session.
		/// </summary>
		public DateTime DebutSession;
		public string Tech = "";
		/// <summary>
		/// When not null, replaces the state's default detail line.
		/// </summary>
		public string Detail;

		readonly Tween intro = new Tween();
		readonly Tween fonduMdp = new Tween(1);
		readonly Tween fonduEtat = new Tween(1);
		bool masquer;

		readonly Zone btCopierId, btOeil, btNouveau, btCopier;
		/// <summary>
		/// The one pending timer that restores the copy buttons after a copy; null when none is
		/// running.
		/// </summary>
		Timer retour;
		readonly Timer horloge = new Timer();

		public event Action NouveauMotDePasse;

		public FenetrePrincipale() : base(420, 584)
		{
			Text = "Zentatra QS — Assistance VELDARA";
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;

			btCopierId = new Zone(null, "copier", GenreZone.Icone){ Info = "Copier l’ID" };
			btOeil     = new Zone(null, "oeil-barre", GenreZone.Icone){ Info = "Masquer le mot de passe" };
			btNouveau  = new Zone(null, "rafraichir", GenreZone.Icone){ Info = "Nouveau mot de passe" };
			btCopier   = new Zone("Copier l’ID et le mot de passe", "copier", GenreZone.Principal);

			// These rectangles sit beside the ID (drawn at y 130) and the password (y 236) that
			// Dessiner paints, so moving either drawing means moving its button too.
			btCopierId.R = new RectangleF(340, 134, 40, 40);
			btOeil.R     = new RectangleF(296, 238, 40, 40);
			btNouveau.R  = new RectangleF(340, 238, 40, 40);
			btCopier.R   = new RectangleF(24, 354, 372, 52);
			zones.AddRange(new[]{ btCopierId, btOeil, btNouveau, btCopier });

			btCopierId.Clic = () => Copier(btCopierId, "ID Zentatra : " + IdFormate);
			// Copies the grouped ID and the password on two lines separated by CRLF.
			btCopier.Clic   = () => Copier(btCopier, "ID Zentatra : " + IdFormate + "\r\nMot de passe : " + mdp);
			btOeil.Clic = () => {
				masquer = !masquer;
				btOeil.Icone = masquer ? "oeil" : "oeil-barre";
				btOeil.Info = masquer ? "Afficher le mot de passe" : "Masquer le mot de passe";
				// Clearing ancienMdp on the next line makes this a plain fade-in of the new
				// rendering (dots or characters), with no crossfade from an old password.
				fonduMdp.Fixer(0); fonduMdp.Aller(1, 200);
				ancienMdp = null;
				Animer();
			};
			// Only raises the event; the new password must come back through MotDePasse to appear.
			btNouveau.Clic = () => { if (NouveauMotDePasse != null) NouveauMotDePasse(); };

			// A one-second period matches the seconds resolution of the session counter.
			horloge.Interval = 1000;
			horloge.Tick += (a,b) => {
				// Le compte de la session avance : on ne redessine que sa zone.
				if (etat == EtatQS.Session) Invalidate(Rectangle.Round(Ech(new RectangleF(24,424,372,84))));
			};
			horloge.Start();
		}

		public string Id { get { return IdFormate; } set {
			// Spaces are stripped, so "123 456 789" and "123456789" compare equal, and the intro
			// replays only on a real change.
			string v = (value ?? "").Replace(" ", "");
			if (v != id) { id = v; intro.Fixer(0); intro.Aller(1, 900); Maj(); }
		} }
		/// <summary>
		/// For example, "123456789" becomes "123 456 789"; any other length is returned unchanged.
		/// </summary>
		string IdFormate { get { return id.Length == 9 ? id.Substring(0,3) + " " + id.Substring(3,3) + " " + id.Substring(6,3) : id; } }
		public string MotDePasse { get { return mdp; } set {
			// Assigning the same value does nothing, so the fade is not restarted.
			if (value == mdp) return;
			// Keeping the old value lets DessinerMdp crossfade: the old text rises 8 px while
			// fading out, and the new text settles from 8 px below.
			ancienMdp = mdp; mdp = value ?? ""; fonduMdp.Fixer(0); fonduMdp.Aller(1, 420); Maj();
		} }

		public void DefinirEtat(EtatQS e, string detail)
		{
			if (e != etat) {
				// The outgoing colour is captured before etat changes so the blend starts from it;
				// a repeat call with the same state keeps the blend and only updates Detail.
				couleurAvant = CouleurEtat(etat);
				etat = e;
				fonduEtat.Fixer(0); fonduEtat.Aller(1, 240);
			}
			Detail = detail;
			// Renewing the password is disabled during a session.
			btNouveau.Actif = (e != EtatQS.Session);
			Maj();
		}
		/// <summary>
		/// Before the handle exists nothing is repainted; OnShown replays the intro in any case.
		/// </summary>
		public void Maj() { if (IsHandleCreated) { Invalidate(); Animer(); } }

		/// <summary>
		/// Restarting the intro here makes the digits animate even if Id was set while the window
		/// was hidden.
		/// </summary>
		protected override void OnShown(EventArgs e) { base.OnShown(e); intro.Fixer(0); intro.Aller(1, 900); Animer(); }

		void Copier(Zone z, string texte)
		{
			// If the clipboard call throws, the buttons keep their normal look and no restore
			// timer starts.
			try { Clipboard.SetText(texte); } catch { return; }
			if (z == btCopier) btCopier.Texte = "Copié dans le presse-papiers";
			z.Icone = "coche"; z.Teinte = Theme.Signal; z.Eclat.Aller(1, 160);
			Animer();
			// Any earlier restore timer is disposed, so a second copy within 1.7 s extends the
			// confirmation instead of being cut short.
			if (retour != null) retour.Dispose();
			Timer t = new Timer(); t.Interval = 1700;
			retour = t;
			t.Tick += (a,b) => {
				t.Stop(); t.Dispose();
				// retour is cleared only if it still points to this timer.
				if (retour == t) retour = null;
				// Both buttons are restored, whichever one was clicked.
				btCopier.Texte = "Copier l’ID et le mot de passe"; btCopier.Icone = "copier";
				btCopierId.Icone = "copier";
				btCopier.Eclat.Aller(0, 320); btCopierId.Eclat.Aller(0, 320);
				Animer();
			};
			t.Start();
		}

		/// <summary>
		/// Connexion is amber; Pret and Session share the signal colour.
		/// </summary>
		static Color CouleurEtat(EtatQS e)
		{
			switch (e) {
				case EtatQS.Connexion: return Theme.Ambre;
				default: return Theme.Signal;
			}
		}

		/// <summary>
		/// Keeps the base class animating while any of the three tweens is still moving.
		/// </summary>
		protected override bool AnimationsPropres() { return (intro.EnCours || fonduMdp.EnCours || fonduEtat.EnCours); }

		protected override void Dessiner(Graphics g, float l, float h)
		{
			// For example, with fonduEtat.V at 0.5 the colour sits halfway between the old and new
			// state colours.
			Color coul = Theme.Melange(couleurAvant, CouleurEtat(etat), fonduEtat.V);
			// Breathing runs with a shorter period in Session (1.4) than in the other states
			// (2.8).
			double resp = Anim.Respiration(etat == EtatQS.Session ? 1.4 : 2.8);

			// En-tête
			Theme.Halo(g, new PointF(45,43), 34, Theme.Orange, 0.16);
			Theme.Logo(g, new RectangleF(28, 26, 34, 34));
			using (var marque = new SolidBrush(Theme.Texte)) g.DrawString("Zentatra", Theme.Quantico(22, true), marque, 71, 21);
			Theme.Espace(g, "ASSISTANCE · VELDARA", Theme.Corps(9.5f, true), Theme.Texte3, 73, 48, 1.6f);
			{
				string e = etat == EtatQS.Connexion ? "CONNEXION" : (etat == EtatQS.Session ? "EN SESSION" : "EN LIGNE");
				Theme.Pastille(g, e, coul, 396, 30, resp);
			}

			// L'ID et le mot de passe
			RectangleF carte = new RectangleF(24, 88, 372, 248);
			Theme.Halo(g, new PointF(carte.X + 60, carte.Y + 20), 150, Theme.Marine, 0.18);
			Theme.Carte(g, carte, 16);
			// A short orange bar on the card's left edge, level with the ID label.
			using (var liseret = new Pen(Theme.Orange, 2f)) g.DrawLine(liseret, carte.X + 1, carte.Y + 30, carte.X + 1, carte.Y + 54);
			Theme.Espace(g, "VOTRE IDENTIFIANT", Theme.Corps(10.5f, true), Theme.Texte3, 48, 110, 1.6f);
			DessinerId(g, 46, 130);

			// The gradient runs from Filet to transparent white, so the divider fades out toward
			// the right.
			using (var filet = new LinearGradientBrush(new RectangleF(48, 202, 324, 1), Theme.Filet, Color.FromArgb(0,255,255,255), 0f)) {
				using (var p = new Pen(filet,1f)) g.DrawLine(p, 48, 202.5f, 372, 202.5f);
			}
			Theme.Espace(g, "MOT DE PASSE", Theme.Corps(10.5f, true), Theme.Texte3, 48, 220, 1.6f);
			DessinerMdp(g, 46, 236);
			using (var b = new SolidBrush(Theme.Texte3)) g.DrawString("Nouveau mot de passe après chaque session", Theme.Corps(11.5f), b, 48, 296);

			// L'état
			RectangleF etatR = new RectangleF(24, 424, 372, 84);
			Theme.Carte(g, etatR, 16);
			DessinerIndicateur(g, new PointF(62, 466), coul, resp);
			string titre = etat == EtatQS.Connexion ? "Connexion au serveur VELDARA…" : (etat == EtatQS.Session ? "Session en cours" : "Prêt pour l’assistance");
			// Detail overrides the defaults; in Session the default detail is "avec " followed by
			// Tech.
			string detail = Detail ?? (etat == EtatQS.Connexion ? "Nouvel essai automatique." : (etat == EtatQS.Session ? "avec " + Tech : "Votre technicien peut se connecter."));
			using (var b = new SolidBrush(Theme.Texte)) g.DrawString(titre, Theme.Corps(15.5f, true), b, 92, 443);
			// The detail box is narrower in Session to leave room for the counter drawn from x
			// 290.
			Theme.Texte1(g, detail, Theme.Corps(12.5f), Theme.Texte2, new RectangleF(93, 467, etat == EtatQS.Session ? 210f : 290f, 20), StringAlignment.Near, StringAlignment.Near);
			if (etat == EtatQS.Session) {
				TimeSpan duree = DateTime.Now - DebutSession;
				// For example, 1 h 5 min 9 s gives "1:05:09" and 4 min 7 s gives "04:07";
				// TotalHours lets the hours go past 24.
				string compte = duree.TotalHours >= 1 ? ((int)duree.TotalHours) + ":" + duree.Minutes.ToString("00") + ":" + duree.Seconds.ToString("00")
					: duree.Minutes.ToString("00") + ":" + duree.Seconds.ToString("00");
				Theme.Texte1(g, compte, Theme.Mono(18f), Theme.Signal, new RectangleF(290, 448, 90, 28), StringAlignment.Far, StringAlignment.Center);
			}

			// Avis + signature
			Theme.Icone(g, "bouclier", new RectangleF(26, 530, 18, 18), Theme.Texte3, 1.6f);
			Theme.Paragraphe(g, "Ne communiquez ces informations qu’à un technicien VELDARA. Vous gardez la main.", Theme.Corps(11.5f), Theme.Texte3, new RectangleF(52, 527, 250, 40));
			Theme.MarqueVeldara(g, 396, 556, 15, 0.5f);
		}

		void DessinerId(Graphics g, float x, float y)
		{
			// Chaque chiffre arrive à son rythme, décalé du précédent.
			Font f = Theme.Quantico(40, true);
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
			// Each digit gets a fixed cell: the width of "0" plus 1.5.
			float pas = g.MeasureString("0", f, 100, StringFormat.GenericTypographic).Width + 1.5f;
			using (var centre = new StringFormat(StringFormat.GenericTypographic){ Alignment = StringAlignment.Center }) {
				for (int i = 0; i < id.Length; i++) {
					// Staggered reveal: digit i starts when intro.V*1.4 reaches i*0.05 and is
					// fully opaque 0.55 later. Digit 0 is full at V≈0.39, and digit 8 runs from
					// V≈0.29 to V≈0.68. Anim.Doux then shapes each digit's curve.
					double opaciteI = Anim.Doux(Math.Max(0, Math.Min(1, (intro.V*1.4 - i*0.05)/0.55)));
					// The integer division (i/3)*12 adds a 12 px gap after each group of three
					// digits.
					float xi = x + i*pas + (i/3)*12;
					using (var b = new SolidBrush(Theme.Alpha(Theme.Texte, opaciteI)))
						g.DrawString(id[i].ToString(), f, b, new RectangleF(xi, y + (float)((1-opaciteI)*12), pas, 60), centre);
				}
			}
			// Restores ClearType rendering for the text drawn afterward.
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
		}

		void DessinerMdp(Graphics g, float x, float y)
		{
			double p = fonduMdp.V;
			// The old password is drawn only while p < 1.
			if (ancienMdp != null && p < 1) DessinerTexteMdp(g, ancienMdp, x, y - (float)(p*8), 1 - p);
			DessinerTexteMdp(g, mdp, x, y + (float)((1-p)*8), p);
		}
		void DessinerTexteMdp(Graphics g, string s, float x, float y, double opacite)
		{
			// Text that is almost invisible or empty is skipped.
			if (opacite <= 0.01 || string.IsNullOrEmpty(s)) return;
			if (masquer) {
				// Masked mode draws one dot per character on a 24 px step, so the password's
				// length stays visible.
				for (int i = 0; i < s.Length; i++) Theme.Disque(g, new PointF(x + 10 + i*24, y + 24), 5.5f, Theme.Alpha(Theme.Texte2, opacite));
			} else {
				Font f = Theme.Mono(32);
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				// The character cell is the width of "m" plus 3.5, so every character gets the
				// same slot.
				float pas = g.MeasureString("m", f, 100, StringFormat.GenericTypographic).Width + 3.5f;
				using (var b = new SolidBrush(Theme.Alpha(Theme.Texte, opacite)))
				using (var centre = new StringFormat(StringFormat.GenericTypographic){ Alignment = StringAlignment.Center }) {
					for (int i = 0; i < s.Length; i++) g.DrawString(s[i].ToString(), f, b, new RectangleF(x + i*pas, y + 4, pas, 44), centre);
				}
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			}
		}

		void DessinerIndicateur(Graphics g, PointF c, Color couleur, double resp)
		{
			// Pret shows a breathing halo and ring, Session shows two expanding rings, and any
			// other state (Connexion) shows a rotating arc.
			switch (etat) {
				case EtatQS.Pret:
					Theme.Halo(g, c, (float)(17 + 9*resp), couleur, 0.22 + 0.3*resp);
					using (var anneau = new Pen(Theme.Alpha(couleur, 0.35 + 0.25*resp), 1.5f)) g.DrawEllipse(anneau, c.X-11, c.Y-11, 22, 22);
					Theme.Disque(g, c, 6, couleur);
					break;
				case EtatQS.Session:
					for (int i = 0; i < 2; i++) {
						// t cycles through [0,1) every 1.6 s, and the second ring runs half a
						// cycle behind. Reduced animations freeze t at 0.4. The radius grows from
						// 8 to 30 while the alpha falls to 0.
						double t = Theme.AnimationsReduites ? 0.4 : ((Anim.Secondes/1.6 + i*0.5) % 1);
						float rayon = (float)(8 + 22*Anim.Doux(t));
						using (var anneau = new Pen(Theme.Alpha(couleur, 0.55*(1-t)), 2f)) g.DrawEllipse(anneau, c.X-rayon, c.Y-rayon, rayon*2, rayon*2);
					}
					Theme.Halo(g, c, 16, couleur, 0.45);
					Theme.Disque(g, c, 6.5f, couleur);
					break;
				default: {
					using (var fond = new Pen(Theme.Alpha(couleur, 0.18), 2.5f)) g.DrawEllipse(fond, c.X-12, c.Y-12, 24, 24);
					// The arc turns 330° per second and spans 100°.
					float debut = Theme.AnimationsReduites ? 0 : (float)((Anim.Secondes*330) % 360);
					using (var arc = new Pen(couleur, 2.5f){ StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(arc, c.X-12, c.Y-12, 24, 24, debut, 100);
					Theme.Disque(g, c, 4, Theme.Alpha(couleur, 0.9));
					break;
				}
			}
		}

		// Seules les boules qui respirent à l'arrêt changent : rien d'autre n'est redessiné.
		protected override System.Collections.Generic.IEnumerable<RectangleF> ZonesContinues()
		{
			// Must cover the indicator centred at (62, 466), including the largest Session ring,
			// so keep it in step with DessinerIndicateur.
			yield return new RectangleF(30, 432, 64, 64);   // le témoin de l'état
			// Must cover the pill drawn at x 396, y 30 in the header.
			yield return new RectangleF(250, 26, 150, 32);  // la pastille de l'état, dans l'en-tête
		}
	}

	/// <summary>Fenêtre d'accord : un technicien VELDARA demande à se connecter. 30 secondes pour accepter ou refuser.</summary>
	class FenetreAccord : FenetreK
	{
		/// <summary>
		/// Milliseconds, compared against differences of Anim.Ms.
		/// </summary>
		public const int DUREE = 30000;
		/// <summary>
		/// Accepte is set only by the allow button and Expire only by the timeout; both false means
		/// the request was refused or the window was closed.
		/// </summary>
		public bool Accepte, Expire;
		readonly string tech;
		/// <summary>
		/// -1 means the dialog has not been shown yet, so Reste reports the full duration.
		/// </summary>
		double debut = -1;
		readonly Timer minuteur = new Timer();
		readonly Zone btOui, btNon;

		public FenetreAccord(string tech) : base(520, 380)
		{
			this.tech = string.IsNullOrEmpty(tech) ? "Un technicien" : tech;
			Accent = Theme.Ambre;
			Text = "Zentatra — demande d’accès";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			// TopMost keeps the request above other windows.
			TopMost = true;
			ShowInTaskbar = true;

			btNon = new Zone("Refuser", null, GenreZone.Secondaire){ R = new RectangleF(212, 314, 124, 46) };
			btOui = new Zone("Autoriser l’accès", "coche", GenreZone.Principal){ R = new RectangleF(346, 314, 150, 46) };
			zones.Add(btNon); zones.Add(btOui);
			// The refuse button just closes, leaving Accepte false.
			btOui.Clic = () => { Accepte = true; Close(); };
			btNon.Clic = () => Close();

			minuteur.Interval = 200;
			// Checked every 200 ms, so closing can trail the expiry by up to that much.
			minuteur.Tick += (a, b) => { if (Reste <= 0) { Expire = true; Close(); } };
			// Default focus is on the refuse button.
			Focaliser(btNon);   // refuser par défaut
		}

		/// <summary>
		/// For example, 12,500 ms after showing, Reste is 17,500.
		/// </summary>
		double Reste { get { return debut < 0 ? DUREE : DUREE - (Anim.Ms - debut); } }

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// The countdown starts when the dialog is shown, not when it is constructed.
			debut = Anim.Ms;
			minuteur.Start();
			Activate();
			Natif.SetForegroundWindow(this.Handle);
			Natif.FlashWindow(this.Handle, true);
			System.Media.SystemSounds.Asterisk.Play();
			Animer();
		}
		/// <summary>
		/// Escape counts as a refusal.
		/// </summary>
		protected override bool Echap() { Close(); return true; }
		/// <summary>
		/// Stopping the timer here prevents another tick from calling Close again.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e) { minuteur.Stop(); minuteur.Dispose(); base.OnFormClosed(e); }

		/// <summary>
		/// Always true, so the chrono keeps repainting.
		/// </summary>
		protected override bool AnimationsPropres() { return true; }

		protected override void Dessiner(Graphics g, float l, float h)
		{
			Theme.Halo(g, new PointF(452, 96), 70, Theme.Ambre, 0.08);
			Theme.PastilleGauche(g, "DEMANDE D’ACCÈS", Theme.Ambre, 26, 26, Anim.Respiration(1.6));
			using (var b = new SolidBrush(Theme.Texte))
			using (var format = new StringFormat())
				g.DrawString("Un technicien VELDARA\r\ndemande l’accès", Theme.Quantico(24, true), b, new RectangleF(26, 64, 360, 70), format);

			// Le chrono, à droite
			double reste = Math.Max(0, Reste);
			// Goes from 1 when shown down to 0 at expiry.
			double fraction = reste / DUREE;
			PointF centre = new PointF(452, 96);
			// Under 10 s the colour moves toward red; with 2.5 s left it is 75% of the way there.
			Color ambre = reste < 10000 ? Theme.Melange(Theme.Ambre, Theme.Rouge, 1 - reste/10000) : Theme.Ambre;
			using (var rail = new Pen(Theme.Relief, 5)) g.DrawEllipse(rail, centre.X-36, centre.Y-36, 72, 72);
			if (fraction > 0.001) using (var arc = new Pen(ambre, 5){ StartCap = LineCap.Round, EndCap = LineCap.Round })
				g.DrawArc(arc, centre.X-36, centre.Y-36, 72, 72, -90, (float)(360*fraction));
			// This angle places the glow dot at the end of the arc.
			double a = (-90 + 360*fraction) * Math.PI/180;
			Theme.Halo(g, new PointF(centre.X + 36*(float)Math.Cos(a), centre.Y + 36*(float)Math.Sin(a)), 12, ambre, 0.5);
			// Ceiling makes 0.2 s show as 1, so 0 appears only when no time is left.
			Theme.Texte1(g, ((int)Math.Ceiling(reste/1000)).ToString(), Theme.Quantico(28, true), Theme.Texte,
				new RectangleF(centre.X-36, centre.Y-24, 72, 36), StringAlignment.Center, StringAlignment.Center);
			Theme.Texte1(g, "SECONDES", Theme.Corps(8.5f, true), Theme.Texte3, new RectangleF(centre.X-36, centre.Y+10, 72, 14), StringAlignment.Center, StringAlignment.Center);

			// Le technicien
			RectangleF carte = new RectangleF(26, 148, 470, 70);
			Theme.Carte(g, carte, 14);
			PointF p = new PointF(carte.X + 36, carte.Y + 35);
			using (var path = new GraphicsPath()) {
				path.AddEllipse(p.X-21, p.Y-21, 42, 42);
				using (var degrade = new LinearGradientBrush(new RectangleF(p.X-21,p.Y-21,42,42), Theme.Marine, Theme.Relief, 50f)) g.FillPath(degrade, path);
				using (var pen = new Pen(Theme.Orange, 1.6f)) g.DrawPath(pen, path);
			}
			Theme.Texte1(g, Initiales(tech), Theme.Quantico(16, true), Theme.Texte, new RectangleF(p.X-21, p.Y-20, 42, 40), StringAlignment.Center, StringAlignment.Center);
			Theme.Texte1(g, tech, Theme.Corps(17f, true), Theme.Texte, new RectangleF(carte.X+70, carte.Y+12, 380, 26), StringAlignment.Near, StringAlignment.Near);
			Theme.Icone(g, "bouclier", new RectangleF(carte.X+71, carte.Y+42, 15, 15), Theme.Signal, 1.6f);
			using (var b = new SolidBrush(Theme.Texte2)) g.DrawString("Technicien VELDARA · mot de passe vérifié", Theme.Corps(12.5f), b, carte.X+91, carte.Y+40);

			// Ce qui va se passer
			string[,] quoi = {
				{ "ecran", "Voir votre écran" },
				{ "souris", "Utiliser votre souris et votre clavier" },
				{ "arret", "Arrêter à tout moment : bouton « Terminer » en haut de l’écran" },
			};
			for (int i = 0; i < 3; i++) {
				float y = 234 + i*24;
				Theme.Icone(g, quoi[i,0], new RectangleF(30, y, 16, 16), i == 2 ? Theme.Signal : Theme.Texte2, 1.6f);
				using (var b = new SolidBrush(i == 2 ? Theme.Texte : Theme.Texte2)) g.DrawString(quoi[i,1], Theme.Corps(13f), b, 54, y-2);
			}
		}

		/// <summary>
		/// Returns "?" when there are no words, the first two letters of a single word ("alpha"
		/// gives "AL"), and otherwise the first letters of the first and last words ("ab-cd ef"
		/// gives "AE").
		/// </summary>
		static string Initiales(string nom)
		{
			// Splits on spaces, hyphens, dots and underscores and drops empty pieces.
			string[] mots = (nom ?? "").Split(new[]{ ' ', '-', '.', '_' }, StringSplitOptions.RemoveEmptyEntries);
			if (mots.Length == 0) return "?";
			if (mots.Length == 1) return mots[0].Substring(0, Math.Min(2, mots[0].Length)).ToUpperInvariant();
			return (mots[0].Substring(0,1) + mots[mots.Length-1].Substring(0,1)).ToUpperInvariant();
		}
	}
}
