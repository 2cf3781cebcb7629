using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardStatPreview
{
    // Reusable simulator result, sized to StatDefs.Count.
    //
    // After values are either exact (read off the card field by field) or estimated by replaying
    // the hover text. Estimated[i] marks lines that could not be confirmed against the change you
    // can see, so the card can flag them as inferred.
    internal sealed class PreviewResult
    {
        /// <summary>
        /// Set when at least one surfaced row came from card text.
        /// </summary>
        public bool AnyEstimated;
        public readonly float[] Before = new float[StatDefs.Count];
        public readonly float[] After = new float[StatDefs.Count];
        public readonly bool[] Estimated = new bool[StatDefs.Count];
        public readonly List<StatId> Rows = new List<StatId>(StatDefs.Count);
        public string CardName = "";
    }

    internal static class Preview
    {
        // Scratch "after" computed field by field. Text lines only fill in stats whose shown
        // value this leaves unchanged.
        private static readonly float[] exactAfter = new float[StatDefs.Count];

        /// <summary>
        /// Overwrites every field of into. Display values are NaN where the player lacks the
        /// component, and such stats never get a row.
        /// </summary>
        internal static void Compute(Player player, GameObject card, bool percentOfBase, PreviewResult into)
        {
            into.Rows.Clear();
            into.AnyEstimated = false;
            for (int i = 0; i < StatDefs.Count; i++) into.Estimated[i] = false;

            CardInfo info = card.GetComponent<CardInfo>();
            into.CardName = info != null && !string.IsNullOrEmpty(info.cardName) ? info.cardName.ToUpperInvariant() : "";

            RawStats now = RawStats.Capture(player);
            now.ToDisplay(into.Before);

            RawStats exact = now.WithCard(card);
            // exactAfter is a shared static buffer, so calls must not overlap.
            exact.ToDisplay(exactAfter);

            // Thorns is not part of RawStats; it is rebuilt from the thorns lines of the cards
            // already held, and this card's lines are stacked on top below.
            float thornsNow = CurrentThorns(player);
            into.Before[(int)StatId.Thorns] = thornsNow;
            exactAfter[(int)StatId.Thorns] = thornsNow;
            // After starts from the exact simulation; text lines then adjust it.
            Array.Copy(exactAfter, into.After, StatDefs.Count);

            CardInfoStat[] lines = info != null ? info.cardStats : null;
            bool sawProjectiles = false;
            if (lines != null)
            {
                for (int n = 0; n < lines.Length; n++)
                {
                    if (!StatLines.TryParse(lines[n], out StatLine line)) continue;
                    if (line.Stat == StatId.Projectiles) sawProjectiles = true;
                    int si = (int)line.Stat;
                    float display = into.Before[si];
                    // NaN means the player has nothing this stat is read from.
                    if (float.IsNaN(display)) continue;

                    // Stack estimated lines: once a stat is estimated, later lines build on the
                    // shown value.
                    if (!into.Estimated[si] && !StatDefs.SameOnScreen(line.Stat, display, exactAfter[si])) continue;

                    // Reached only when the component simulation left the shown value unchanged,
                    // so a change is never counted twice. Writing into After lets several lines
                    // for one stat compound.
                    into.After[si] = StatLines.Apply(line, into.After[si], percentOfBase);
                    into.Estimated[si] = true;
                }
            }

            for (int i = 0; i < StatDefs.Count; i++)
            {
                StatId id = (StatId)i;
                if (float.IsNaN(into.Before[i])) continue;
                if (float.IsNaN(into.After[i])) continue;
                // Projectiles is only surfaced when a card line mentions it. Display equality
                // already drops no-ops for the other gun stats.
                if (id == StatId.Projectiles && !sawProjectiles) continue;
                // Clamp before comparing, so a change that clamps back to the current value yields
                // no row.
                into.After[i] = Clamp(id, into.After[i]);
                if (StatDefs.SameOnScreen(id, into.Before[i], into.After[i])) continue;
                into.Rows.Add(id);
                if (into.Estimated[i]) into.AnyEstimated = true;
            }
        }

        // Sum of the thorns lines on the cards the player already holds.
        private static float CurrentThorns(Player player)
        {
            // Starts at zero, and percent thorns lines add points, so "+10%" and "+15%" lines give
            // 25.
            float total = 0f;
            List<CardInfo> cards = player.data != null ? player.data.currentCards : null;
            if (cards == null) return 0f;
            foreach (CardInfo held in cards)
            {
                if (held == null || held.cardStats == null) continue;
                foreach (CardInfoStat row in held.cardStats)
                {
                    if (StatLines.TryParse(row, out StatLine line) && line.Stat == StatId.Thorns)
                        total = StatLines.Apply(line, total, false);
                }
            }
            return total;
        }

        private static float Clamp(StatId id, float v)
        {
            switch (id)
            {
                // Same 1..90 range that WithCard uses.
                case StatId.Ammo: return Mathf.Clamp(Mathf.Round(v), 1, 90);
                case StatId.Blocks: return Mathf.Max(1, Mathf.Round(v));
                case StatId.Damage: return Mathf.Max(0f, v);
                case StatId.AttackSpeed:
                case StatId.Reload:
                case StatId.Spread:
                case StatId.Health:
                case StatId.Regen:
                case StatId.Lifesteal:
                case StatId.Thorns:
                case StatId.Decay:
                case StatId.BlockCooldown: return Mathf.Max(0f, v);
                // Never below one projectile.
                case StatId.Projectiles: return Mathf.Max(1f, Mathf.Round(v));
                default:
                    // Whole-number stats are rounded before the zero floor.
                    return StatDefs.IsWhole(id) ? Mathf.Max(0f, Mathf.Round(v)) : Mathf.Max(0f, v);
            }
        }
    }
}
