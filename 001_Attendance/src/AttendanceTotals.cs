/*
 * Shared static totals dictionary keyed by string; null until assigned.
 */
using System.Collections.Generic;

internal class AttendanceTotals
{
    internal static Dictionary<string, int> Totals;
}
