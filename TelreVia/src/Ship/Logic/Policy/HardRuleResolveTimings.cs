// HardRuleResolveTimings: accumulo leggero per regola hard (profiling headless).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Accumulates elapsed Stopwatch timestamp units per hard rule, plus a separate setup bucket.
    /// Callers pair Start with Acc or AccSetup, and FillTop or FormatCsvTop later rank the totals.
    /// </summary>
    public sealed class HardRuleResolveTimings
    {
        /// <summary>
        /// One slot per rule, indexed by the rule's integer value; a value outside 0..22 is dropped
        /// by Add and reads back as zero from GetTicks.
        /// </summary>
        private readonly long[] _byRule = new long[23];
        public long SetupTicks;

        public void AddSetup(long ticks)
        {
            // Zero or negative durations are ignored, so a reading that went backwards cannot
            // lower the total.
            if (ticks > 0L)
                SetupTicks += ticks;
        }

        public void Add(AgentHardRule rule, long ticks)
        {
            if (ticks <= 0L)
                return;
            int i = (int)rule;
            // Casting to uint turns a negative index into a huge value, so this single comparison
            // rejects both negative and too-large rule values.
            if ((uint)i >= (uint)_byRule.Length)
                return;
            _byRule[i] += ticks;
        }

        public long GetTicks(AgentHardRule rule)
        {
            int i = (int)rule;
            if ((uint)i >= (uint)_byRule.Length)
                return 0L;
            return _byRule[i];
        }

        public long TotalRuleTicks
        {
            get
            {
                long t = 0L;
                for (int i = 0; i < _byRule.Length; i++)
                    t += _byRule[i];
                return t;
            }
        }

        /// <summary>
        /// Sum of setup and every rule slot, recomputed on each read by looping over the array.
        /// </summary>
        public long TotalTicks => SetupTicks + TotalRuleTicks;

        public void FillTop(int maxCount, List<(string label, long ticks)> into)
        {
            // The caller's list is cleared even when maxCount is zero or negative, so it never
            // keeps entries from an earlier call.
            into?.Clear();
            if (into == null || maxCount <= 0)
                return;

            var tmp = new List<(string, long)>(8);
            if (SetupTicks > 0L)
                tmp.Add(("setup", SetupTicks));
            for (int ruleIx = 0; ruleIx < _byRule.Length; ruleIx++)
            {
                long ticks = _byRule[ruleIx];
                if (ticks <= 0L)
                    continue;
                string label = ShortLabel((AgentHardRule)ruleIx);
                tmp.Add((label, ticks));
            }

            // Sorted by descending ticks. List.Sort is not stable, so entries with equal ticks may
            // come out in any order. Example: setup 5, scacco-Mother 12 and scambio-fav 7 with
            // maxCount 2 yield scacco-Mother 12, then scambio-fav 7.
            tmp.Sort((a, b) => b.Item2.CompareTo(a.Item2));
            int n = Math.Min(maxCount, tmp.Count);
            for (int i = 0; i < n; i++)
                into.Add(tmp[i]);
        }

        /// <summary>Converte tick in stringa singola per CSV: "scacco-Mother=12|scambio-fav=7".</summary>
        public string FormatCsvTop(int maxCount, Func<long, long> ticksToMs)
        {
            var top = new List<(string, long)>(maxCount);
            FillTop(maxCount, top);
            if (top.Count == 0)
                return string.Empty;
            var sb = new StringBuilder(64);
            for (int i = 0; i < top.Count; i++)
            {
                if (i > 0)
                    sb.Append('|');
                // ticksToMs is called once per listed entry, so it is never invoked when nothing
                // was recorded.
                sb.Append(top[i].Item1).Append('=').Append(ticksToMs(top[i].Item2));
            }

            return sb.ToString();
        }

        public static string ShortLabel(AgentHardRule rule)
        {
            // An enum value without a case here falls back to its ToString name.
            switch (rule)
            {
                case AgentHardRule.None: return "none";
                case AgentHardRule.ResolveOwnMotherCheck: return "scacco-Mother";
                case AgentHardRule.CertainEnemyMotherKill: return "kill-Mother";
                case AgentHardRule.PreventOpponentMateLine: return "anti-matto";
                case AgentHardRule.PursueOwnMateLine: return "matto-≤3";
                case AgentHardRule.DefendOwnMother: return "difesa-Mother";
                case AgentHardRule.SurvivalCriticalEscape: return "fuga-vita";
                case AgentHardRule.SaveOwnHangingPiece: return "pezzo-in-presa";
                case AgentHardRule.FreeEnemyCapture: return "pezzo-gratis";
                case AgentHardRule.DefendUndefendedHangingAlly: return "difesa-pezzo";
                case AgentHardRule.PreventImminentOpponentCheck: return "anti-scacco";
                case AgentHardRule.NeutralizeMainOpponentThreat: return "minaccia";
                case AgentHardRule.DeliverEnemyMotherCheck: return "scacco";
                case AgentHardRule.TakeFavorableExchange: return "scambio-fav";
                case AgentHardRule.AvoidUnfavorableExchange: return "no-scambio-sfav";
                case AgentHardRule.DronePromotionApproach: return "drone-promo";
                case AgentHardRule.ConvertLoneEnemyMother: return "stringi-Mother";
                case AgentHardRule.AttritionEnemyMotherEscort: return "logora-scorta";
                case AgentHardRule.ForceBlockingEscortCapture: return "scorta-blocking";
                case AgentHardRule.AssemblingApproachMove: return "assembling-avvic";
                case AgentHardRule.NeutralizeEnemyDronePromotion: return "anti-drone-promo";
                case AgentHardRule.Statistical: return "statistica";
                default: return rule.ToString();
            }
        }

        /// <summary>
        /// Returns 0 without reading the clock when timings is null, so callers can time
        /// unconditionally and let Acc discard the result.
        /// </summary>
        public static long Start(HardRuleResolveTimings timings) =>
            timings != null ? Stopwatch.GetTimestamp() : 0L;

        public static void Acc(HardRuleResolveTimings timings, AgentHardRule rule, long startTimestamp)
        {
            if (timings == null)
                return;
            // The difference of two Stopwatch.GetTimestamp readings is in timestamp units
            // (Stopwatch.Frequency per second), not milliseconds.
            timings.Add(rule, Stopwatch.GetTimestamp() - startTimestamp);
        }

        public static void AccSetup(HardRuleResolveTimings timings, long startTimestamp)
        {
            if (timings == null)
                return;
            timings.AddSetup(Stopwatch.GetTimestamp() - startTimestamp);
        }
    }
}
