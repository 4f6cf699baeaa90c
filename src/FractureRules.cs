/*
 * Counts the periodic ticks that fall inside a time window.
 */
using System;

namespace CyriBex.Equipment;

public static class FractureRules
{
    private const float Eps = 1e-4f;
    public static int TicksBetween(float prev, float now, float interval, float duration)
    {
        if (interval <= 0 || now <= prev) return 0;
        // Ticks in (prev, min(now, duration)] are counted and Eps absorbs float rounding; with
        // interval 1, prev 1.2 and now 3 it counts ticks 2 and 3, and TotalTicks(1, 5) is 5.
        int first = (int)Math.Floor(Math.Max(0, prev) / interval + Eps) + 1;
        int last = (int)Math.Floor(Math.Min(now, duration) / interval + Eps);
        return Math.Max(0, last - first + 1);
    }
    public static int TotalTicks(float interval, float duration) => TicksBetween(0, duration, interval, duration);
}
