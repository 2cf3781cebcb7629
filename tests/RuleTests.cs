/*
 * Tests the pieces the panel is built from, one at a time: StatLines.TryParse turns a card's text
 * line into stat, kind, value and an inverse flag; StatLines.Apply applies one line to a value;
 * StatDefs formats and compares values; RawStats captures a player's components, adds a card's and
 * converts the result to display values; Preview.Compute merges exact and estimated changes into
 * rows. The last tests go through the loaded panel to check which card and player it uses and when
 * it hides.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using static CardStatPreview.Tests.Host;

namespace CardStatPreview.Tests
{
    // The rules the jobs rest on: reading card lines, applying them, the simulation and the picker.
    public class RuleTests
    {
        /// <summary>
        /// Names are matched through aliases, rich-text tags and punctuation; amounts accept ×/x, a
        /// decimal comma and the Unicode minus; "Reload speed" maps to Reload with Inverse set.
        /// </summary>
        [Theory]
        [InlineData("Damage", "+25%", false, StatId.Damage, AmountKind.Percent, 25f, false)]
        [InlineData("DMG", "−30% more", true, StatId.Damage, AmountKind.Percent, -30f, false)]
        [InlineData("Attack Speed", "x1.5", false, StatId.AttackSpeed, AmountKind.Times, 1.5f, false)]
        [InlineData("Fire rate", "1,5×", false, StatId.AttackSpeed, AmountKind.Times, 1.5f, false)]
        [InlineData("Reload time", "-0,5 sec", true, StatId.Reload, AmountKind.Seconds, -0.5f, false)]
        [InlineData("<color=#0f0>Health</color>", "<b>+50</b>", false, StatId.Health, AmountKind.Flat, 50f, false)]
        [InlineData("Reload time", "0.5s", true, StatId.Reload, AmountKind.Seconds, -0.5f, false)]
        [InlineData("Ammo", "2", false, StatId.Ammo, AmountKind.Flat, -2f, false)]
        [InlineData("Reload speed", "20%", true, StatId.Reload, AmountKind.Percent, 20f, true)]
        [InlineData("Health regen", "+5", true, StatId.Regen, AmountKind.Flat, 5f, false)]
        [InlineData("Projectile damage", "+10%", true, StatId.Damage, AmountKind.Percent, 10f, false)]
        [InlineData("Block CD", "-0.5s", true, StatId.BlockCooldown, AmountKind.Seconds, -0.5f, false)]
        [InlineData("Bullet-Speed:", "+20%", true, StatId.BulletSpeed, AmountKind.Percent, 20f, false)]
        public void TryParse_ReadsNameAmountKindAndSign(string stat, string amount, bool positive, object id, object kind, float value, bool inverse)
        {
            Assert.True(StatLines.TryParse(Line(stat, amount, positive), out var line));
            Assert.Equal(((StatId)id, (AmountKind)kind, value, inverse), (line.Stat, line.Kind, line.Value, line.Inverse));
        }

        /// <summary>
        /// "Damage taken" is refused even though it starts with a known name, and an amount that is
        /// empty once tags are removed counts as unreadable.
        /// </summary>
        [Theory]
        [InlineData("Luck", "+1")]
        [InlineData("Damage taken", "+10%")]
        [InlineData("Damage", "lots")]
        [InlineData("Damage", "<b></b>")]
        public void TryParse_RefusesUnknownNamesAndAmounts(string stat, string amount)
            => Assert.False(StatLines.TryParse(Line(stat, amount), out _));

        /// <summary>
        /// Times multiplies, except for time-between-shots stats: attack speed ×2 halves 0.3 to
        /// 0.15.
        /// </summary>
        [Theory]
        [InlineData(StatId.Damage, AmountKind.Times, 1.5f, false, 55f, false, 82.5f)]
        [InlineData(StatId.AttackSpeed, AmountKind.Times, 2f, false, 0.3f, false, 0.15f)]
        [InlineData(StatId.Reload, AmountKind.Times, 0f, true, 2f, false, 20000f)]
        [InlineData(StatId.Damage, AmountKind.Percent, 25f, false, 80f, false, 100f)]
        [InlineData(StatId.Damage, AmountKind.Percent, 25f, false, 80f, true, 93.75f)]
        [InlineData(StatId.Lifesteal, AmountKind.Percent, 10f, false, 5f, true, 15f)]
        [InlineData(StatId.Reload, AmountKind.Percent, -150f, true, 2f, false, 40f)]
        [InlineData(StatId.AttackSpeed, AmountKind.Percent, 50f, false, 0.3f, false, 0.2f)]
        [InlineData(StatId.AttackSpeed, AmountKind.Percent, -50f, false, 0.3f, false, 0.45f)]
        [InlineData(StatId.Spread, AmountKind.Flat, 0.2f, false, 0f, false, 20f)]
        [InlineData(StatId.MoveSpeed, AmountKind.Flat, 0.2f, false, 1f, false, 1.2f)]
        [InlineData(StatId.MoveSpeed, AmountKind.Flat, 20f, false, 1f, false, 1.2f)]
        [InlineData(StatId.BulletSpeed, AmountKind.Flat, 0.5f, false, 100f, false, 150f)]
        [InlineData(StatId.AttackSpeed, AmountKind.Flat, 5f, false, 0.3f, false, 0.3f)]
        [InlineData(StatId.Reload, AmountKind.Seconds, -0.5f, false, 2f, false, 1.5f)]
        public void Apply_UsesEachKindsRule(object id, object kind, float value, bool inverse, float start, bool percentOfBase, float expected)
            => Assert.Equal(expected, StatLines.Apply(new StatLine { Stat = (StatId)id, Kind = (AmountKind)kind, Value = value, Inverse = inverse }, start, percentOfBase), 3);

        [Theory]
        [InlineData(StatId.Damage, 55.4f, "55")]
        [InlineData(StatId.AttackSpeed, 0.3f, "0.30")]
        [InlineData(StatId.BlockCooldown, 2f, "2s")]
        [InlineData(StatId.Regen, 2.5f, "2.5/s")]
        [InlineData(StatId.Regen, 12.7f, "13/s")]
        [InlineData(StatId.Spread, 15.4f, "15%")]
        [InlineData(StatId.Unblockable, 0.6f, "Yes")]
        [InlineData(StatId.Lives, 2.6f, "3")]
        public void Format_RoundsAsShown(object id, float value, string shown)
        {
            // Rounding depends on the stat: regen keeps one decimal below 10 (2.5/s) but not at
            // 12.7 (13/s).
            Assert.Equal(shown, StatDefs.Format((StatId)id, value));
            // SameOnScreen treats values that differ by 0.001 as unchanged, so tiny float drift
            // does not make a row.
            Assert.True(StatDefs.SameOnScreen((StatId)id, value, value + 0.001f));
        }

        // Player and card stats as the simulation shows them.
        private static float[] Simulate(Player p, GameObject card)
        {
            // The array has one slot per StatId, and a stat whose parts are missing stays NaN.
            var shown = new float[StatDefs.Count];
            RawStats.Capture(p).WithCard(card).ToDisplay(shown);
            return shown;
        }

        [Theory]
        [InlineData(1, 2, 0.5f, 27.5f)]
        [InlineData(3, 2, 0.5f, 44f)]
        [InlineData(1, 0, 0.1f, 13.75f)]
        public void WithCard_ScalesDamageByTheCardsShareOfProjectilesDownToAQuarter(int held, int added, float damage, float shown)
        {
            var p = Player();
            p.data.weaponHandler.gun.numberOfProjectiles = held;
            var gun = Card("Card").AddComponent<Gun>();
            gun.numberOfProjectiles = added;
            gun.damage = damage;
            Assert.Equal(shown, Simulate(p, gun.gameObject)[(int)StatId.Damage], 3);
        }

        [Theory]
        [InlineData(-5, 1f)]
        [InlineData(100, 90f)]
        public void WithCard_KeepsAmmoWithinOneTo90(int ammo, float shown)
        {
            // Ammo is clamped to the range 1 to 90, so −5 shows as 1 and 100 as 90.
            var gun = Card("Card").AddComponent<Gun>();
            gun.ammo = ammo;
            Assert.Equal(shown, Simulate(Player(), gun.gameObject)[(int)StatId.Ammo]);
        }

        [Fact]
        public void WithCard_ALockingCardForcesItsAttackSpeed()
        {
            var gun = Card("Card").AddComponent<Gun>();
            // When a card locks the gun, its forced attack speed replaces the computed one.
            gun.lockGunToDefault = true;
            gun.forceSpecificAttackSpeed = 0.5f;
            Assert.Equal(0.5f, Simulate(Player(), gun.gameObject)[(int)StatId.AttackSpeed]);
        }

        [Fact]
        public void ToDisplay_AddsThenMultipliesAndLeavesMissingPartsUnshown()
        {
            var p = Player();
            var ammo = p.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            ammo.reloadTimeAdd = 0.5f;
            ammo.reloadTimeMultiplier = 0.8f;
            p.data.block.cdAdd = 0.5f;
            p.data.block.cdMultiplier = 0.5f;
            // Adds come before multipliers: reload (2 + 0.5) × 0.8 = 2 and block (4 + 0.5) × 0.5 =
            // 2.25.
            var shown = Simulate(p, Card("Card"));
            Assert.Equal(2f, shown[(int)StatId.Reload], 3);
            Assert.Equal(2.25f, shown[(int)StatId.BlockCooldown], 3);

            // Without its ammo child or block, ammo and blocks stay NaN even though the card
            // changes them; damage still shows 110 because the gun is still there.
            Object.Destroy(ammo.gameObject);
            p.data.block = null;
            var card = Card("Card");
            var gun = card.AddComponent<Gun>();
            gun.damage = 2f;
            gun.ammo = 2;
            Child("Block", card, typeof(Block)).GetComponent<Block>().additionalBlocks = 1;
            shown = Simulate(p, card);
            Assert.Equal(110f, shown[(int)StatId.Damage]);
            Assert.True(float.IsNaN(shown[(int)StatId.Ammo]) && float.IsNaN(shown[(int)StatId.Blocks]));
            // With no weapon handler, gun stats are unshown, but health from its own handler still
            // shows 100.
            p.data.weaponHandler = null;
            shown = Simulate(p, card);
            Assert.True(float.IsNaN(shown[(int)StatId.Damage]));
            Assert.Equal(100f, shown[(int)StatId.Health]);
        }

        private static PreviewResult Compute(Player p, GameObject card)
        {
            var result = new PreviewResult();
            // false means text percentages apply to the current value, not to the base.
            Preview.Compute(p, card, false, result);
            return result;
        }

        [Fact]
        public void Compute_CountsAChangeOnceAndStacksEstimates()
        {
            var card = Card("Card", Line("Damage", "+50%"), Line("Ammo", "+1"), Line("Ammo", "+1"));
            card.AddComponent<Gun>().damage = 2f;
            var r = Compute(Player(), card);
            // Damage appears once: the card's gun gives an exact 110, which wins over the +50%
            // text; the two Ammo lines stack, 3 + 1 + 1 = 5, and the result is marked estimated.
            Assert.Equal(new[] { StatId.Damage, StatId.Ammo }, r.Rows);
            Assert.Equal((110f, false), (r.After[(int)StatId.Damage], r.Estimated[(int)StatId.Damage]));
            Assert.Equal((5f, true), (r.After[(int)StatId.Ammo], r.Estimated[(int)StatId.Ammo]));
            Assert.True(r.AnyEstimated);
        }

        [Fact]
        public void Compute_SumsThornsFromHeldCards()
        {
            var p = Player(held: new[] { Line("Thorns", "+10%"), Line("Thorns", "+15%") });
            var r = Compute(p, Card("Card", Line("Thorns", "+5%")));
            // Thorns from held cards are summed into "before", 10 + 15 = 25, and the card's 5 adds
            // on top.
            Assert.Equal((25f, 30f), (r.Before[(int)StatId.Thorns], r.After[(int)StatId.Thorns]));
        }

        [Theory]
        [InlineData("Ammo", "-10", StatId.Ammo, 1f)]
        [InlineData("Damage", "-200%", StatId.Damage, 0f)]
        [InlineData("Blocks", "-3", StatId.Blocks, 1f)]
        [InlineData("Projectiles", "-3", StatId.Projectiles, 1f)]
        public void Compute_ClampsWhatTheTextWouldPushTooFar(string stat, string amount, object id, float after)
        {
            var p = Player();
            // With one extra block and two projectiles, the cuts leave at least 1 block and 1
            // projectile, ammo 3 − 10 stops at 1, and −200% damage stops at 0.
            p.data.block.additionalBlocks = 1;
            p.data.weaponHandler.gun.numberOfProjectiles = 2;
            Assert.Equal(after, Compute(p, Card("Card", Line(stat, amount))).After[(int)(StatId)id]);
        }

        [Fact]
        public void Compute_ShowsProjectilesOnlyWhenALineNamesThem()
        {
            var card = Card("Card");
            card.AddComponent<Gun>().numberOfProjectiles = 2;
            // A component change to projectiles makes no row on its own; the row appears only once
            // a text line names projectiles.
            Assert.DoesNotContain(StatId.Projectiles, Compute(Player(), card).Rows);
            card.GetComponent<CardInfo>().cardStats = new[] { Line("Projectiles", "+2") };
            Assert.Contains(StatId.Projectiles, Compute(Player(), card).Rows);
        }

        [Theory]
        [InlineData(-1, "A")]
        [InlineData(5, "B")]
        public void Panel_WithNoSelectionUsesTheGamesIndexClamped(int index, string title)
        {
            Load();
            Player();
            var cc = Pick(0, Card("A"), Card("B"));
            // Sets the game's private selected index directly; the panel clamps it into the card
            // list, so −1 shows A and 5 shows B.
            AccessTools.FieldRefAccess<CardChoice, int>("currentlySelectedCard")(cc) = index;
            Run(0.5f);
            Assert.Equal(title, Title);
        }

        [Theory]
        [InlineData(true, 110f)]
        [InlineData(false, 55f)]
        public void Panel_ForATeamPickUsesTheLocalMember(bool secondIsLocal, float before)
        {
            Load();
            Player(id: 0, team: 1, mine: false);
            // Both players are on team 1; the local one, with double damage, sets the 110
            // "before", and with no local member the row starts from player 0's 55.
            Player(id: 1, team: 1, mine: secondIsLocal).data.weaponHandler.gun.damage = 2f;
            var card = Card("Card");
            card.AddComponent<Gun>().damage = 2f;
            Pick(1, PickerType.Team, card);
            Run(0.5f);
            Assert.StartsWith($"Damage {before} ", Rows()[0]);
        }

        [Fact]
        public void Panel_HidesWhileDealingAndBehindTheEscapeMenuAndRefillsOnANewCard()
        {
            Load();
            var p = Player();
            var card = Card("Card", Line("Thorns", "+5%"));
            var cc = Pick(0, card);
            // The private isPlaying flag means cards are still being dealt, and the panel stays
            // hidden during that time.
            AccessTools.FieldRefAccess<CardChoice, bool>("isPlaying")(cc) = true;
            Select(card);
            Assert.False(Shown);
            AccessTools.FieldRefAccess<CardChoice, bool>("isPlaying")(cc) = false;
            EscapeMenuHandler.isEscMenu = true;
            Run(0.5f);
            Assert.False(Shown);
            // Hiding behind the escape menu keeps the selection, so the panel comes back without
            // reselecting.
            Assert.Same(card, PickSelection.Current);
            EscapeMenuHandler.isEscMenu = false;
            Run(0.5f);
            Assert.Equal("Thorns 0% ~5% green", Rows()[0]);

            // A new held card changes the Thorns "before" within one frame, without any new
            // selection.
            p.data.currentCards.Add(Card("Held", Line("Thorns", "+10%")).GetComponent<CardInfo>());
            Frame.Step();
            Assert.Equal("Thorns 10% ~15% green", Rows()[0]);
        }
    }
}
