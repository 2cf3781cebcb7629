using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CardStatPreview
{
    // Turns CardInfoStat rows (localized name + amount string) into typed lines.
    internal static class StatLines
    {
        /// <summary>
        /// Reads the leading amount: an optional sign (ASCII or Unicode minus), an x or ×
        /// multiplier marker before or after the number, a dot or comma decimal, and an optional %
        /// or seconds unit. Only the start is anchored, so trailing text is ignored. "+25%" is a
        /// percent, "x1.5" a multiplier, "-0,5 sec" seconds.
        /// </summary>
        private static readonly Regex AmountRx = new Regex(
            @"^\s*(?<sign>[+\-−])?\s*(?<x1>[x×])?\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<x2>[x×])?\s*(?<unit>%|s\b|sec\b|secs\b|seconds?\b)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes rich-text tags such as colour markup.
        /// </summary>
        private static readonly Regex TagRx = new Regex(@"<[^<>]*>", RegexOptions.Compiled);

        // ---- parsing ----

        internal static bool TryParse(CardInfoStat? line, out StatLine result)
        {
            result = default;
            if (line == null || string.IsNullOrEmpty(line.stat) || string.IsNullOrEmpty(line.amount))
                return false;

            string name = StripTags(line.stat);
            string amount = StripTags(line.amount);
            if (name.Length == 0 || amount.Length == 0) return false;

            // Matching runs on normalized text, so punctuation, digits and case don't matter.
            if (!TryMapStat(Normalize(name), out StatId stat, out bool inverse))
                return false;

            Match m = AmountRx.Match(amount);
            if (!m.Success) return false;
            // The comma becomes a dot and is parsed with the invariant culture, so "1,5" reads as
            // 1.5 under any system locale.
            if (!float.TryParse(
                    m.Groups["num"].Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float num))
                return false;

            AmountKind kind;
            string unit = m.Groups["unit"].Value.ToLowerInvariant();
            // A multiplier marker outranks a unit; the seconds unit covers s, sec, secs, second
            // and seconds.
            if (m.Groups["x1"].Success || m.Groups["x2"].Success) kind = AmountKind.Times;
            else if (unit == "%") kind = AmountKind.Percent;
            else if (unit.StartsWith("s")) kind = AmountKind.Seconds;
            else kind = AmountKind.Flat;

            // Multipliers carry no sign. For other amounts an explicit marker wins; where the
            // amount has none, the sign is inferred from CardInfoStat.positive: a positive line
            // raises stats where higher is better (and inverse ones and attack speed, whose percent
            // speeds the attack) and lowers the others.
            if (kind != AmountKind.Times)
            {
                string sign = m.Groups["sign"].Value;
                if (sign == "-" || sign == "−") num = -num;
                else if (sign != "+")
                {
                    // Example: a Reload line "0.5s" marked positive is on a lower-is-better stat,
                    // so it becomes -0.5.
                    bool goodLine = StatDefs.Direction(stat) == Better.Higher || inverse || stat == StatId.AttackSpeed
                        ? line.positive
                        : !line.positive;
                    if (!goodLine) num = -num;
                }
            }

            result = new StatLine { Stat = stat, Kind = kind, Value = num, Inverse = inverse };
            return true;
        }

        // ---- application ----

        // Multipliers scale the value (dividing for inverse stats and attack speed, which is
        // shown as a delay). Percentages scale the current value, or add a share of the base
        // value when percentOfBase is set; stats already shown in percent points add directly.
        // Flat and seconds amounts add, with small amounts on percent-shown stats read as fractions.
        internal static float Apply(StatLine l, float value, bool percentOfBase)
        {
            switch (l.Kind)
            {
                case AmountKind.Times:
                    // The 0.0001 floor keeps a zero multiplier from dividing by zero. Attack speed
                    // 0.30 with x2 gives 0.15.
                    if (l.Inverse) return value / Math.Max(0.0001f, l.Value);
                    if (l.Stat == StatId.AttackSpeed) return value / Math.Max(0.0001f, l.Value);
                    return value * l.Value;

                case AmountKind.Percent:
                    float f = l.Value / 100f;
                    if (l.Stat == StatId.Lifesteal || l.Stat == StatId.Thorns || l.Stat == StatId.Spread)
                        return value + l.Value; // flat points, not percent-of-current
                    // Reload speed as a percent divides the time: 2s with +50% gives 1.33s. The
                    // 0.05 floor keeps -100% or lower from dividing by zero or turning negative.
                    if (l.Inverse) return value / Math.Max(0.05f, 1f + f);
                    if (l.Stat == StatId.AttackSpeed)
                        return f >= 0f ? value / (1f + f) : value * (1f - f);
                    // Against base, +25% damage adds 13.75 (a quarter of 55) whatever the current
                    // value. Otherwise 80 becomes 100.
                    if (percentOfBase) return value + StatDefs.BaseValue(l.Stat) * f;
                    return value * (1f + f);
            }

            switch (l.Stat)
            {
                case StatId.Spread:
                case StatId.Thorns:
                    // Amounts below 1 are fractions: 0.2 adds 20 points.
                    return value + l.Value * (Math.Abs(l.Value) < 1f ? 100f : 1f);
                case StatId.MoveSpeed:
                    // Move speed is shown as a plain factor, so amounts below 5 add directly and
                    // larger ones are percent: 20 adds 0.2.
                    return value + (Math.Abs(l.Value) < 5f ? l.Value : l.Value / 100f);
                case StatId.BulletSpeed:
                case StatId.Knockback:
                case StatId.JumpHeight:
                case StatId.Size:
                    // These are shown in percent, so amounts below 5 are fractions: 0.5 adds 50
                    // points.
                    return value + l.Value * (Math.Abs(l.Value) < 5f ? 100f : 1f);
                case StatId.AttackSpeed:
                    // Flat amounts leave attack speed unchanged.
                    return value;
                default:
                    return value + l.Value;
            }
        }

        // ---- classification ----

        // Normalized card text -> canonical stat. The inverse flag marks reload lines phrased as
        // a speed, where a bigger number means a shorter reload time.
        private static bool TryMapStat(string s, out StatId stat, out bool inverse)
        {
            // First match wins. Regen and decay are tested before health, so "health regen" maps
            // to Regen. Damage comes before projectiles, so "projectile damage" maps to Damage.
            inverse = false;
            stat = StatId.Count; // never returned on success; parser takes the bool

            // Check BlockCooldown before the generic block tests.
            if (s.Contains("block")
                    && (s.Contains("cooldown") || Has(s, "cd")))
            {
                stat = StatId.BlockCooldown;
                return true;
            }
            if (s == "blocks" || s.Contains("extra block") || s.Contains("additional block")) { stat = StatId.Blocks; return true; }
            if (s.Contains("bullet speed") || s.Contains("projectile speed") || s.Contains("bullet velocity")) { stat = StatId.BulletSpeed; return true; }

            if (s.Contains("reload"))
            { stat = StatId.Reload; inverse = s.Contains("speed"); return true; }

            if (s.Contains("attack speed") || s.Contains("atk spd") || s.Contains("atkspd")
                || s.Contains("fire rate") || s.Contains("firerate") || s.Contains("attackspeed") || s == "ats")
            { stat = StatId.AttackSpeed; return true; }

            if (s.Contains("lifesteal") || s.Contains("life steal")) { stat = StatId.Lifesteal; return true; }
            if (s.Contains("decay")) { stat = StatId.Decay; return true; }
            if (s.Contains("regen")) { stat = StatId.Regen; return true; }

            // Lines about damage taken, resisted or self-inflicted, and bounce damage, are not
            // counted as Damage.
            if ((s.Contains("damage") || Has(s, "dmg"))
                && !s.Contains("taken") && !s.Contains("reduction") && !s.Contains("resist") && !s.Contains("self") && !s.Contains("bounce"))
            { stat = StatId.Damage; return true; }
            if (s.Contains("ammo") || s.Contains("magazine")) { stat = StatId.Ammo; return true; }
            if (s.Contains("burst")) { stat = StatId.Bursts; return true; }
            if (s.Contains("bounce")) { stat = StatId.Bounces; return true; }
            if (s.Contains("projectile") && !s.Contains("size") && !s.Contains("speed")) { stat = StatId.Projectiles; return true; }
            if (s.Contains("spread")) { stat = StatId.Spread; return true; }
            if (s.Contains("thorn")) { stat = StatId.Thorns; return true; }
            if (s.Contains("knockback")) { stat = StatId.Knockback; return true; }
            if (s.Contains("health") || Has(s, "hp") || s == "max hp") { stat = StatId.Health; return true; }
            if (s.Contains("movement speed") || s.Contains("move speed") || s.Contains("movespeed")
                || s == "speed" || s == "run speed") { stat = StatId.MoveSpeed; return true; }
            if (s.Contains("jump height") || s == "jump") { stat = StatId.JumpHeight; return true; }
            if (s == "jumps" || s.Contains("extra jump") || s.Contains("double jump")) { stat = StatId.Jumps; return true; }
            if (s == "size" || s.Contains("player size") || s == "body size") { stat = StatId.Size; return true; }
            if (s == "lives" || s == "life" || s.Contains("respawn") || s.Contains("extra li")) { stat = StatId.Lives; return true; }
            return false;
        }

        // ---- text helpers ----

        // Lower-cases and collapses every run of non-letters into a single space.
        private static string Normalize(string s)
        {
            // Example: "Bullet-Speed:" becomes "bullet speed". Leading non-letters add nothing, so
            // "2x Damage" becomes "x damage".
            StringBuilder sb = new StringBuilder(s.Length);
            bool lastSpace = false;
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                bool word = char.IsLetter(c);
                if (word)
                {
                    sb.Append(c);
                    lastSpace = false;
                }
                else if (!lastSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                    lastSpace = true;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Relies on the single-space form Normalize produces; the padding lets words at either end
        /// match.
        /// </summary>
        private static bool Has(string s, string word)
        {
            // word boundary check without regex for hot path
            return (" " + s + " ").Contains(" " + word + " ");
        }

        private static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s.Trim();
            return TagRx.Replace(s, "").Trim();
        }
    }
}
