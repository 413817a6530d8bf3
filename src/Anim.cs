/*
 * One monotonic clock for every animation, plus the easing and breathing curves drawn from it.
 */
using System;
using System.Diagnostics;

namespace Zentatra;

// Horloge et courbes d'animation.
internal static class Anim
{
    static readonly Stopwatch horloge = Stopwatch.StartNew();

    // When true, Tween jumps straight to its target.
    public static bool Figer = false;

    public static double Ms => horloge.Elapsed.TotalMilliseconds;
    public static double Secondes => horloge.Elapsed.TotalSeconds;

    // Ease-out cubic, input clamped to 0..1.
    public static double Doux(double p)
    {
        p = 1 - Math.Max(0, Math.Min(1, p));
        return 1 - p * p * p;
    }

    // 0..1..0 over one period, in seconds.
    public static double Respiration(double periode) => 0.5 - 0.5 * Math.Cos(2 * Math.PI * Secondes / Math.Max(0.001, periode));
}
