/*
 * Holds one guide entry and derives display and catchup values from its timestamp strings and its
 * numeric start and stop times.
 */
using System;

namespace NorviLia.Model
{
    public sealed record EpgProgram(string Id, string Title, string Desc, string Start, string End, double StartTs, double StopTs)
    {
        public string TimeRange => $"{Hhmm(Start)} ~ {Hhmm(End)}";
        // for timeshift: "2026-07-03:16-30"
        public string Day => Start.Length >= 10 ? Start[..10] : Start;
        public string TimeshiftStart => Day + ":" + Hhmm(Start).Replace(':', '-');
        /// <summary>
        /// Whole minutes between stop and start, never below one; a 90-second entry gives 1.
        /// </summary>
        public int DurationMin => Math.Max(1, (int)((StopTs - StartTs) / 60));

        /// <summary>
        /// Strings of 16+ characters yield characters 11–15, so "YYYY-MM-DD HH:MM:SS" gives
        /// "HH:MM"; shorter strings return unchanged.
        /// </summary>
        public static string Hhmm(string s) => s.Length >= 16 ? s.Substring(11, 5) : s;
    }
}
