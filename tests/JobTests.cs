/*
 * Each test loads the plug-in fresh, builds players and cards, drives a pick round with the same
 * calls the game makes, and checks the panel through Host's readers. Together they cover settings
 * and registration, exact rows from card components and estimated rows from card text, following
 * the selection, placement and fading, the corner button, the options menu, and failure handling.
 * Since the state is static, they rely on the serial run declared in Host.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static CardStatPreview.Tests.Host;

namespace CardStatPreview.Tests
{
    // One test a job, each driving the plug-in as the loader and the game do.
    public class JobTests
    {
        [Fact]
        public void Load_BindsSettingsPatchesSelectionAndRegistersWithUnbound()
        {
            var plugin = Load();
            Assert.True(plugin.Config.TryGetEntry<bool>("General", "Enabled", out var enabled) && enabled.Value);
            Assert.True(plugin.Config.TryGetEntry<bool>("General", "PercentOfBase", out var percent) && !percent.Value);
            Assert.True(plugin.Config.TryGetEntry<float>("General", "Scale", out var scale) && scale.Value == 1f);
            // Setting 2 is stored as 1.5, the top of the panel size range, so the setting clamps
            // its own values.
            scale.Value = 2f;
            Assert.Equal(1.5f, scale.Value);
            Assert.NotNull(plugin.GetComponent<PreviewUI>());

            var card = Card("Spray");
            // Selecting outside any pick still updates PickSelection, which shows the selection
            // RPC itself is patched.
            card.GetComponent<CardInfo>().RPCA_ChangeSelected(true);
            Assert.Same(card, PickSelection.Current);

            Assert.Contains(CardStatPreview.ModId, Unbound.ClientSideMods);
            Assert.Equal(new[] { CardStatPreview.ModInitials }, Unbound.Credits[CardStatPreview.ModName]);
            // Only the two boolean settings appear as toggles; scale is a slider.
            Assert.Equal(2, Unbound.OpenMenu(CardStatPreview.ModName).GetComponentsInChildren<Toggle>(false).Length);
        }

        [Fact]
        public void Panel_ShowsTheCardsComponentChangesAgainstThePickersStats()
        {
            Load();
            // Base damage 55 times 1.2 gives the 66 "before"; the card's 1.5 gun damage multiplies
            // it to 99.
            Player().data.weaponHandler.gun.damage = 1.2f;
            var card = Card("Heavy barrel");
            var gun = card.AddComponent<Gun>();
            gun.damage = 1.5f;
            gun.attackSpeed = 1.5f;
            card.AddComponent<CharacterStatModifiers>().health = 1.5f;
            // A Block on a child still counts; cdMultiplier 0.5 takes the base 4 s cooldown to 2
            // s.
            Child("Shield", card, typeof(Block)).GetComponent<Block>().cdMultiplier = 0.5f;
            Pick(0, card);
            Select(card);

            Assert.True(Shown);
            Assert.Equal("HEAVY BARREL", Title);
            // Attack speed here is time between shots, so 0.30 to 0.45 is slower and shows red.
            Assert.Equal(new[] { "Damage 66 99 green", "Attack speed 0.30 0.45 red", "Health 100 150 green", "Block cooldown 4s 2s green" }, Rows());
            // The footnote stays hidden because every row comes from components and none is an
            // estimate.
            Assert.False(Visible("Foot"));
        }

        [Fact]
        public void Estimates_ComeFromTheCardsTextStackOnHeldThornsAndFollowPercentOfBase()
        {
            Load();
            Player(held: Line("Thorns", "+10%")).data.weaponHandler.gun.damage = 1.2f;
            // The card has no components, so every row is estimated from text: 66 × 1.4 = 92.4
            // shows as ~92, 0.30 / 1.25 = 0.24, 2 s − 0.5 = 1.5 s, and held Thorns 10% plus 15%
            // gives 25%.
            var modded = Card("Modded", Line("Damage", "+40%"), Line("Reload time", "0.5s"), Line("Thorns", "+15%"), Line("Attack speed", "25%"));
            var other = Card("Other");
            Pick(0, modded, other);
            Select(modded);
            Assert.Equal(new[] { "Damage 66 ~92 green", "Attack speed 0.30 ~0.24 green", "Reload time 2s ~1.5s green", "Thorns 10% ~25% green" }, Rows());
            // The footnote explains the ~ marks and appears only when some row is estimated.
            Assert.True(Visible("Foot"));

            // With PercentOfBase, +40% adds 40% of base 55, which is 22, so 66 becomes 88 instead
            // of 92.
            CardStatPreview.PercentOfBase.Value = true;
            // Selecting another card and then back forces the rows to be computed again with the
            // new setting.
            Select(other);
            Select(modded);
            Assert.Equal("Damage 66 ~88 green", Rows()[0]);
        }

        [Fact]
        public void ACardThatChangesNothing_SaysSo()
        {
            Load();
            Player();
            // "Luck" is not a known stat, so no row is made and the empty message shows instead.
            var card = Card("Lucky charm", Line("Luck", "+1"));
            Pick(0, card);
            Select(card);
            Assert.Empty(Rows());
            Assert.True(Visible("Empty"));
            Assert.False(Visible("Foot"));
        }

        [Fact]
        public void Selection_FollowsTheGameAndEndsWithThePick()
        {
            Load();
            Player();
            var a = Card("A");
            var b = Card("B");
            var cc = Pick(0, a, b);
            Select(a);
            Select(b);
            // Deselecting a card that is no longer current leaves the newer selection in place.
            Select(a, false);
            Assert.Equal("B", Title);
            Select(b, false);
            Assert.Null(PickSelection.Current);
            // With no selection the panel falls back to the game's own selected index, which is
            // still the first card.
            Assert.Equal("A", Title);

            Select(b);
            // Each of the three ways a pick can end has to clear the selection: end pick, done
            // picking, and IsPicking going false, which is noticed on the next frame.
            cc.RPCA_DoEndPick();
            Assert.Null(PickSelection.Current);
            cc.StartPick(0, PickerType.Player, a, b);
            Select(b);
            cc.RPCA_DonePicking();
            Assert.Null(PickSelection.Current);
            cc.StartPick(0, PickerType.Player, a, b);
            b.GetComponent<CardInfo>().RPCA_ChangeSelected(true);
            cc.IsPicking = false;
            Frame.Step();
            Assert.Null(PickSelection.Current);
        }

        [Fact]
        public void Placement_IsUnderTheNameplateFollowsTheCardStaysOnScreenFadesAndScales()
        {
            Load();
            Player();
            CardStatPreview.Scale.Value = 1.2f;
            var card = Card("Long card name");
            var cc = Pick(0, card);
            card.GetComponent<CardInfo>().RPCA_ChangeSelected(true);
            Frame.Step();
            // One frame after selecting, the panel is partway through its fade-in.
            Assert.InRange(Alpha, 0.01f, 0.99f);
            Run(0.5f);
            Assert.Equal(1f, Alpha);
            Assert.Equal(1.2f, Panel.localScale.x);
            // The nameplate's bottom is 60 above the screen's centre; a tenth of its width (22) and
            // the gap (14) lower is the top edge, half the scaled height (60) above the centre.
            Assert.Equal(new Vector2(0f, -36f), Panel.anchoredPosition);

            // Moving the card 200 to the right moves the panel 200 to the right.
            card.transform.localPosition = new Vector3(1160f, 620f, 0f);
            Run(1f);
            Assert.Equal(200f, Panel.anchoredPosition.x);
            // A card at the screen's lower right corner pushes the panel to its clamp: a 12-unit
            // margin plus half its scaled size, 60, from each edge.
            card.transform.localPosition = new Vector3(1920f, 20f, 0f);
            Run(1f);
            Assert.Equal(960f - 12f - 60f, Panel.anchoredPosition.x);
            Assert.Equal(-540f + 12f + 60f, Panel.anchoredPosition.y);

            // After the pick ends, the panel is still shown one frame later while fading, and is
            // gone within 0.2 s.
            cc.RPCA_DoEndPick();
            Frame.Step();
            Assert.True(Shown && Alpha < 1f);
            Run(0.2f);
            Assert.False(Shown);
        }

        [Fact]
        public void CornerButton_FlipsThePreviewAndLeavesAfterThePick()
        {
            Load();
            Player();
            var card = Card("Card");
            var cc = Pick(0, card);
            Select(card);
            var button = Find<Image>("Preview Toggle");
            // anchorMin (1, 0) puts the button in the screen's lower right corner.
            Assert.Equal(new Vector2(1f, 0f), button.rectTransform.anchorMin);
            // The plug-in supplies an EventSystem so the button can get pointer events.
            Assert.NotNull(EventSystem.current);

            button.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
            Assert.True(Visible("Hint"));
            Assert.Equal("Hide stat preview", Find<TextMeshProUGUI>("Hint").text);
            // A right click leaves the setting alone; only the default left click toggles it.
            button.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Assert.True(CardStatPreview.Enabled.Value);
            button.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData());
            Assert.False(CardStatPreview.Enabled.Value);
            // Turning the preview off hides the open panel at once, and the hint text changes to
            // the opposite action.
            Assert.False(Shown);
            Assert.Equal("Show stat preview", Find<TextMeshProUGUI>("Hint").text);
            button.GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
            Assert.False(Visible("Hint"));

            EscapeMenuHandler.isEscMenu = true;
            Frame.Step();
            // The button hides while the escape menu is open.
            Assert.False(button.gameObject.activeSelf);
            EscapeMenuHandler.isEscMenu = false;

            cc.RPCA_DoEndPick();
            Run(0.9f);
            // Unity's bool conversion reports whether the object still exists; the button lasts
            // about a second after the pick and is then destroyed along with the EventSystem it
            // brought.
            Assert.True(button);
            Run(0.2f);
            Assert.False(button);
            Assert.True(EventSystem.current == null);
        }

        [Fact]
        public void OptionsMenu_ControlsChangeTheSettingsAndShowTheExample()
        {
            Load();
            var menu = Unbound.OpenMenu(CardStatPreview.ModName);
            T Control<T>(string label) where T : Component
                => menu.GetComponentsInChildren<T>(false).Single(c => c.GetComponent<TextMeshProUGUI>().text == label);

            Assert.Equal(new[] { CardStatPreview.ModName, "See how a card changes your stats before you take it" },
                menu.GetComponentsInChildren<TextMeshProUGUI>(false).Take(2).Select(t => t.text));
            Control<Toggle>("Show stat preview").isOn = false;
            Assert.False(CardStatPreview.Enabled.Value);
            Control<Toggle>("Modded % = share of starting stats").isOn = true;
            Assert.True(CardStatPreview.PercentOfBase.Value);
            var size = Control<Slider>("Panel size");
            // The slider range matches the clamp seen in the load test.
            Assert.Equal((0.7f, 1.5f), (size.minValue, size.maxValue));
            size.value = 1.037f;
            // 1.037 is stored as 1.05, so slider values snap to steps of 0.05.
            Assert.Equal(1.05f, CardStatPreview.Scale.Value);

            Control<Button>("Show example").OnPointerClick(new PointerEventData());
            Run(0.5f);
            Assert.Equal("EXAMPLE CARD", Title);
            // The example panel is centred rather than placed under a card, and it shows six rows.
            Assert.Equal(Vector2.zero, Panel.anchoredPosition);
            Assert.Equal(6, Rows().Length);
            // Together with the half second above, 5.1 s have passed, and the example has hidden
            // itself.
            Run(4.6f);
            Assert.False(Shown);
        }

        [Fact]
        public void Failures_HideThePanelAndTwentyTurnThePreviewOff()
        {
            Load();
            Player();
            var card = Card("Card");
            Pick(0, card);
            Select(card);
            var log = new StringWriter();
            var console = Console.Out;
            // Plug-in messages are captured from Console.Out, and the finally block restores the
            // console even if an assertion fails.
            Console.SetOut(log);
            try
            {
                // A lost setting makes every frame throw.
                CardStatPreview.Enabled = null;
                // The first failing frame hides the panel; about thirty more frames then pass so
                // the failure count can reach the limit.
                Frame.Step();
                Assert.False(Shown);
                Run(0.5f);
            }
            finally
            {
                Console.SetOut(console);
            }
            var lines = log.ToString().Split('\n');
            // The test expects three per-error messages, not one per failing frame, and one
            // shutdown notice that sets the private broken flag.
            Assert.Equal(3, lines.Count(l => l.Contains("Preview hidden after an error")));
            Assert.Single(lines, l => l.Contains("turned itself off"));
            Assert.True(AccessTools.StaticFieldRefAccess<PreviewUI, bool>("broken"));
        }
    }
}
