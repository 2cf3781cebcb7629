/*
 * Per-stat metadata for StatId: label, which direction is better, whether the value is whole, base
 * value for percent-of-base math, and on-screen text. SameOnScreen compares formatted strings.
 * Preview uses it to decide whether a card text line may adjust a stat, and to drop rows whose
 * before and after read the same. StatLines uses Direction to infer signs and BaseValue when
 * percentOfBase is set.
 */
using UnityEngine;

namespace CardStatPreview
{
    internal static class StatDefs
    {
        /// <summary>
        /// StatId.Count serves as the number of stats. Every per-stat array is indexed by
        /// (int)StatId below it.
        /// </summary>
        internal static readonly int Count = (int)StatId.Count;

        /// <summary>
        /// Ids without a case fall back to the enum name.
        /// </summary>
        internal static string Name(StatId id) => id switch
        {
            StatId.Damage => "Damage",
            StatId.AttackSpeed => "Attack speed",
            StatId.Reload => "Reload time",
            StatId.Ammo => "Ammo",
            StatId.Projectiles => "Projectiles",
            StatId.Bursts => "Bursts",
            StatId.Bounces => "Bounces",
            StatId.BulletSpeed => "Bullet speed",
            StatId.Spread => "Spread",
            StatId.Knockback => "Knockback",
            StatId.Health => "Health",
            StatId.Regen => "Regen",
            StatId.Lifesteal => "Lifesteal",
            StatId.Thorns => "Thorns",
            StatId.Decay => "Decay",
            StatId.Lives => "Extra lives",
            StatId.MoveSpeed => "Move speed",
            StatId.JumpHeight => "Jump height",
            StatId.Jumps => "Jumps",
            StatId.Size => "Size",
            StatId.BlockCooldown => "Block cooldown",
            StatId.Blocks => "Blocks",
            StatId.Unblockable => "Unblockable",
            _ => id.ToString()
        };

        /// <summary>
        /// Higher is better for every stat not listed here. StatLines uses this to decide the sign
        /// of unsigned card amounts.
        /// </summary>
        internal static Better Direction(StatId id) => id switch
        {
            // Attack speed is shown as the delay between shots, so lower is better.
            StatId.AttackSpeed or StatId.Reload or StatId.Spread or StatId.Size or StatId.BlockCooldown => Better.Lower,
            _ => Better.Higher
        };

        /// <summary>
        /// Preview.Clamp rounds these in its default branch. Ammo, Projectiles and Blocks have
        /// their own cases there.
        /// </summary>
        internal static bool IsWhole(StatId id) => id switch
        {
            StatId.Ammo or StatId.Projectiles or StatId.Bursts or StatId.Bounces
                or StatId.Lives or StatId.Jumps or StatId.Blocks or StatId.Unblockable => true,
            _ => false
        };

        // Base values used when a percentage is read against the base rather than the current value.
        internal static float BaseValue(StatId id) => id switch
        {
            StatId.Damage => 55f,
            StatId.AttackSpeed => 0.3f,
            StatId.Reload => 2f,
            StatId.Ammo => 3f,
            StatId.Health => 100f,
            StatId.BlockCooldown => 4f,
            StatId.BulletSpeed or StatId.Knockback or StatId.JumpHeight or StatId.Size => 100f,
            _ => 1f
        };

        // Display text, so before/after compare equal where the player sees no change.
        internal static string Format(StatId id, float v)
        {
            switch (id)
            {
                // whole so fractional intermediates are invisible
                case StatId.Damage:
                case StatId.Health:
                    // Example: 55.4 and 54.6 both show as "55", so they compare the same.
                    return Mathf.RoundToInt(v).ToString();
                case StatId.AttackSpeed:
                    return v.ToString("0.00");
                case StatId.Reload:
                case StatId.Decay:
                case StatId.BlockCooldown:
                    // Example: 2.50 shows as "2.5s" and 2.00 as "2s". The separator trim covers
                    // both dot and comma, because ToString here uses the current culture.
                    return v.ToString("0.00").TrimEnd('0').TrimEnd('.', ',') + "s";
                // Below 10 the value keeps one optional decimal: 4.5 shows as "4.5/s" and 12.4 as
                // "12/s".
                case StatId.Regen:
                    // health restored per second
                    return v.ToString(v < 10f ? "0.#" : "0") + "/s";
                case StatId.MoveSpeed:
                    return v.ToString("0.00");
                case StatId.BulletSpeed:
                case StatId.Spread:
                case StatId.Knockback:
                case StatId.Lifesteal:
                case StatId.Thorns:
                case StatId.JumpHeight:
                case StatId.Size:
                    // ToDisplay has already scaled these by 100, except thorns, which Preview
                    // fills from summed card lines.
                    return Mathf.RoundToInt(v) + "%";
                case StatId.Unblockable:
                    // The flag is stored as 0 or 1, so 0.5 splits the two.
                    return v > 0.5f ? "Yes" : "No";
                default: // whole stats
                    return Mathf.RoundToInt(v).ToString();
            }
        }

        /// <summary>
        /// Equal text means the player would see no change.
        /// </summary>
        internal static bool SameOnScreen(StatId id, float a, float b)
            => Format(id, a) == Format(id, b);
    }
}
