namespace CardStatPreview
{
    // Indexes every per-stat array, in the order rows appear. Count is the parser's "none".
    internal enum StatId
    {
        Damage, AttackSpeed, Reload, Ammo, Projectiles, Bursts, Bounces, BulletSpeed, Spread, Knockback,
        Health, Regen, Lifesteal, Thorns, Decay, Lives, MoveSpeed, JumpHeight, Jumps, Size,
        BlockCooldown, Blocks, Unblockable, Count
    }

    // Which way a stat improves.
    internal enum Better { Higher, Lower, Neutral }

    // How a card line's amount is written: "+5", "+25%", "x1.5" or "-0.5s".
    internal enum AmountKind { Flat, Percent, Times, Seconds }

    // One parsed card line. Inverse marks a reload line phrased as a speed.
    internal struct StatLine
    {
        public StatId Stat;
        public AmountKind Kind;
        public float Value;
        public bool Inverse;
    }
}
