/*
 * Holds a value that moves from its current reading to a target, with V computed on each read from
 * the time elapsed on the Anim.Ms clock, so nothing needs updating per frame.
 */
using System;

namespace Zentatra
{
    // Grandeur qui tend vers une cible sur une durée donnée.
    internal class Tween
    {
        private double de, vers, debut;
        private double duree = 1;

        public Tween(double initiale)
        {
            de = vers = initiale;
        }

        public Tween() : this(0) { }

        public double Cible { get { return vers; } }

        public void Aller(double cible, double ms)
        {
            if (Anim.Figer) { Fixer(cible); return; }
            if (cible == vers) return;
            // Starting from the current V rather than the old target means a retarget mid-move
            // never jumps.
            de = V;
            vers = cible;
            debut = Anim.Ms;
            duree = Theme.AnimationsReduites ? 1 : Math.Max(1, ms);
        }

        public void Fixer(double v) { de = vers = v; }

        private double Progression
        {
            // Clamped to 0..1, so reads before the start or long after it stay at the ends.
            get { return Math.Max(0, Math.Min(1, (Anim.Ms - debut) / duree)); }
        }

        public double V
        {
            get
            {
                double p = Progression;
                return p >= 1 ? vers : de + (vers - de) * Anim.Doux(p);
            }
        }

        public bool EnCours { get { return Progression < 1; } }
    }
}
