/*
 * Copies a player's gun, ammo, character modifier, health and block fields, applies one card's
 * stat components on top of that copy, and converts the result to on-screen numbers. Preview calls
 * Capture, then ToDisplay for the before values, then WithCard and ToDisplay for the after values.
 * The Has flags record which components existed. WithCard skips gun, ammo and block changes when
 * the matching flag is false. ToDisplay leaves those slots NaN, and Preview skips NaN slots.
 * Because RawStats is a struct, WithCard returns a changed copy and leaves the captured value as
 * it was.
 */
using UnityEngine;

namespace CardStatPreview
{
    // Copy of the stat fields the preview reads from a player, plus a simulation of one card
    // applied on top of them.
    internal struct RawStats
    {
        // gun (zero/false when the player has no gun component)
        public bool HasGun, HasAmmo, HasStats, HasBlock;
        /// <summary>
        /// ToDisplay shows damage as 55 × damage × bulletDamageMultiplier.
        /// </summary>
        public float damage, bulletDamageMultiplier;
        public float attackSpeed, defaultCooldown, attackSpeedMultiplier;
        public float projectileSpeed, knockback, spread, multiplySpread;
        public bool lockGunToDefault, unblockable;
        public int numberOfProjectiles, bursts, reflects;
        public int maxAmmo;
        /// <summary>
        /// Shown reload is (reloadTime + reloadTimeAdd) × reloadTimeMultiplier.
        /// </summary>
        public float reloadTime, reloadTimeAdd, reloadTimeMultiplier;

        // everything else
        public float maxHealth, movementSpeed, jump, sizeMultiplier, regeneration, lifeSteal;
        public float decay;
        public int jumps, respawns;
        /// <summary>
        /// Shown block cooldown is (blockCooldown + cdAdd) × cdMultiplier.
        /// </summary>
        public float blockCooldown, cdAdd, cdMultiplier;
        public int additionalBlocks;

        /// <summary>
        /// Expects p and p.data to be non-null; reading d.maxHealth would throw otherwise.
        /// </summary>
        internal static RawStats Capture(Player p)
        {
            RawStats s = new RawStats();
            CharacterData d = p.data;

            // With no weapon handler or no gun, every gun and ammo field stays zero and HasGun and
            // HasAmmo stay false.
            Gun g = d.weaponHandler != null ? d.weaponHandler.gun : null;
            if (g != null)
            {
                s.HasGun = true;
                s.damage = g.damage;
                s.bulletDamageMultiplier = g.bulletDamageMultiplier;
                s.attackSpeed = g.attackSpeed;
                // The shown delay uses defaultCooldown when the gun is locked to default,
                // attackSpeed otherwise. Track both.
                s.defaultCooldown = g.defaultCooldown;
                s.lockGunToDefault = g.lockGunToDefault;
                s.attackSpeedMultiplier = g.attackSpeedMultiplier;
                s.projectileSpeed = g.projectileSpeed;
                s.knockback = g.knockback;
                s.spread = g.spread;
                s.multiplySpread = g.multiplySpread;
                s.unblockable = g.unblockable;
                s.numberOfProjectiles = g.numberOfProjectiles;
                s.bursts = g.bursts;
                s.reflects = g.reflects;

                // Ammo is looked up among the gun's children. If none is found, HasAmmo stays
                // false.
                GunAmmo ga = g.GetComponentInChildren<GunAmmo>();
                if (ga != null)
                {
                    s.HasAmmo = true;
                    s.maxAmmo = ga.maxAmmo;
                    s.reloadTime = ga.reloadTime;
                    s.reloadTimeAdd = ga.reloadTimeAdd;
                    s.reloadTimeMultiplier = ga.reloadTimeMultiplier;
                }
            }

            // Health and jump count are read even when the stats component is missing.
            s.maxHealth = d.maxHealth;
            s.jumps = d.jumps;

            CharacterStatModifiers cs = d.stats;
            if (cs != null)
            {
                s.HasStats = true;
                s.movementSpeed = cs.movementSpeed;
                s.jump = cs.jump;
                s.sizeMultiplier = cs.sizeMultiplier;
                s.lifeSteal = cs.lifeSteal;
                s.decay = cs.secondsToTakeDamageOver;
                s.respawns = cs.respawns;
            }

            HealthHandler hh = d.healthHandler;
            // Without a health handler, regeneration stays 0. ToDisplay still shows it as 0.
            if (hh != null) s.regeneration = hh.regeneration;

            Block cb = d.block;
            if (cb != null)
            {
                s.HasBlock = true;
                s.blockCooldown = cb.cooldown;
                s.cdAdd = cb.cdAdd;
                s.cdMultiplier = cb.cdMultiplier;
                s.additionalBlocks = cb.additionalBlocks;
            }

            return s;
        }

        // ---- simulator: applies the card's stat components ----

        internal RawStats WithCard(GameObject card)
        {
            // Copy of this struct. Only the copy is changed.
            RawStats s = this;
            Gun g = card.GetComponent<Gun>();
            CharacterStatModifiers csm = card.GetComponent<CharacterStatModifiers>();
            // Gun and modifiers come from the card's root object. The block is searched for among
            // its children.
            Block cb = card.GetComponentInChildren<Block>();

            // Gun changes apply only if the player has a gun, and ammo changes only if the player
            // also has ammo.
            if (g != null && s.HasGun)
            {
                if (s.HasAmmo)
                {
                    // ammo stays within 1..90
                    s.maxAmmo = Mathf.Clamp(s.maxAmmo + g.ammo, 1, 90);
                    // The card's reloadTime multiplies the reload multiplier. It is not added to
                    // the base reload time.
                    s.reloadTimeMultiplier *= g.reloadTime;
                    s.reloadTimeAdd += g.reloadTimeAdd;
                }

                // A card that forces default speed replaces defaultCooldown with its forced speed
                // and locks the gun.
                if (g.lockGunToDefault)
                {
                    s.defaultCooldown = g.forceSpecificAttackSpeed;
                    s.lockGunToDefault = true;
                }

                // Damage and knockback change in proportion to this card's share of the
                // projectiles per shot.
                float mult = 1f;
                // Example: player at 2 projectiles, card adds 2, card damage 0.5. Then mult is 2/4
                // = 0.5 and damage is multiplied by 1 − 0.5×0.5 = 0.75. If the player has 1
                // projectile or the card adds none, mult stays 1 and damage is multiplied by the
                // full 0.5.
                if (g.numberOfProjectiles != 0 && s.numberOfProjectiles != 1)
                    mult = (float)g.numberOfProjectiles / (g.numberOfProjectiles + s.numberOfProjectiles);
                s.damage *= 1f - mult * (1f - g.damage);
                // Simulated damage never drops below 0.25 of a base hit, which shows as about 14.
                if (s.damage < 0.25f) s.damage = 0.25f;
                s.knockback *= 1f - mult * (1f - g.knockback);

                s.projectileSpeed *= g.projectileSpeed;
                s.spread += g.spread;
                s.multiplySpread *= g.multiplySpread;
                s.attackSpeed *= g.attackSpeed;
                s.bulletDamageMultiplier *= g.bulletDamageMultiplier;
                s.numberOfProjectiles += g.numberOfProjectiles;
                s.reflects += g.reflects;
                s.bursts += g.bursts;
                if (g.unblockable) s.unblockable = true;
            }

            // Size, health, movement and jump multiply. Jump count, regen, lifesteal, decay and
            // respawns add.
            if (csm != null)
            {
                s.sizeMultiplier *= csm.sizeMultiplier;
                s.maxHealth *= csm.health;
                s.movementSpeed *= csm.movementSpeed;
                s.jump *= csm.jump;
                s.jumps += csm.numberOfJumps;
                s.regeneration += csm.regen;
                s.lifeSteal += csm.lifeSteal;
                s.decay += csm.secondsToTakeDamageOver;
                s.respawns += csm.respawns;
            }

            // Block changes apply only if the player has a block component.
            if (cb != null && s.HasBlock)
            {
                s.cdMultiplier *= cb.cdMultiplier;
                s.cdAdd += cb.cdAdd;
                s.additionalBlocks += cb.additionalBlocks;
            }

            return s;
        }

        // ---- conversion to the displayed scales ----

        internal void ToDisplay(float[] v)
        {
            // Every slot starts as NaN. Slots for missing components, and for thorns, which this
            // struct does not hold, stay NaN unless the caller fills them.
            for (int i = 0; i < v.Length; i++) v[i] = float.NaN;

            if (HasGun)
            {
                // Example: damage 1 and multiplier 1 show as 55.
                v[(int)StatId.Damage] = 55f * damage * bulletDamageMultiplier;
                // Shown delay uses the locked default when lockGunToDefault; NaN when the
                // multiplier is about zero.
                float baseSpeed = lockGunToDefault ? defaultCooldown : attackSpeed;
                // Example: attackSpeed 0.3 with multiplier 2 shows as a 0.15 delay. A multiplier
                // at or below 0.0001 gives NaN, and Preview then drops the row.
                v[(int)StatId.AttackSpeed] = attackSpeedMultiplier > 0.0001f
                    ? baseSpeed / attackSpeedMultiplier : float.NaN;
                v[(int)StatId.Projectiles] = numberOfProjectiles;
                // Example: spread 0.1 with multiplySpread 1 shows as 10.
                v[(int)StatId.Spread] = spread * multiplySpread * 100f;
                v[(int)StatId.Bursts] = bursts;
                v[(int)StatId.Bounces] = reflects;
                v[(int)StatId.BulletSpeed] = projectileSpeed * 100f;
                v[(int)StatId.Knockback] = knockback * 100f;
                v[(int)StatId.Unblockable] = unblockable ? 1f : 0f;
            }
            if (HasAmmo)
            {
                v[(int)StatId.Ammo] = maxAmmo;
                // Example: (2 + 0.5) × 0.8 shows as 2.0.
                v[(int)StatId.Reload] = (reloadTime + reloadTimeAdd) * reloadTimeMultiplier;
            }

            // Health, Regen and Jumps are written even without a stats component or health
            // handler.
            v[(int)StatId.Health] = maxHealth;
            v[(int)StatId.Regen] = regeneration;
            v[(int)StatId.Jumps] = jumps;
            if (HasStats)
            {
                v[(int)StatId.Lifesteal] = lifeSteal * 100f;
                v[(int)StatId.Decay] = decay;
                v[(int)StatId.Lives] = respawns;
                v[(int)StatId.MoveSpeed] = movementSpeed;
                v[(int)StatId.JumpHeight] = jump * 100f;
                v[(int)StatId.Size] = sizeMultiplier * 100f;
            }
            if (HasBlock)
            {
                v[(int)StatId.BlockCooldown] = (blockCooldown + cdAdd) * cdMultiplier;
                // One base block plus any additional blocks.
                v[(int)StatId.Blocks] = 1 + additionalBlocks;
            }
        }

    }
}
