/*
 * Sets up a BepInEx plugin for Rounds that binds three config settings, applies every Harmony
 * patch in its own assembly and adds a PreviewUI component to its own game object. Awake runs
 * before Start, so the config entries and Log exist before Unbound registers the mod, its credits
 * and a settings page. The page's controls write straight back to the static config entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnboundLib;
using UnboundLib.Utils.UI;
using TMPro;

namespace CardStatPreview
{
    // Shows, before you pick a card, what taking it does to your stats.
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class CardStatPreview : BaseUnityPlugin
    {
        public const string ModId = "com.modauthor.rounds.cardstatpreview";
        public const string ModName = "Card Stat Preview";
        public const string Version = "1.0.0";
        public const string ModInitials = "ModAuthor";

        /// <summary>
        /// These static entries stay null until Awake binds them, so nothing should read them
        /// earlier.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PercentOfBase;
        internal static ConfigEntry<float> Scale;
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Show the stat preview under the card the picker has highlighted.");
            PercentOfBase = Config.Bind("General", "PercentOfBase", false,
                "How percentages written on modded cards are estimated. " +
                "Off: they scale your current value (most cards). On: they add a share of the starting value instead.");
            // The range limits the stored value to 0.7–1.5, the same bounds the menu slider uses.
            Scale = Config.Bind("General", "Scale", 1f, new ConfigDescription("Size of the preview panel.", new AcceptableValueRange<float>(0.7f, 1.5f)));
            // A patching failure is logged instead of thrown, so the UI component is still added.
            try { new Harmony(ModId).PatchAll(typeof(CardStatPreview).Assembly); }
            catch (System.Exception e) { Log.LogError($"Couldn't hook card selection: {e}"); }
            gameObject.AddComponent<PreviewUI>();
        }

        private void Start()
        {
            Unbound.RegisterClientSideMod(ModId);
            Unbound.RegisterCredits(ModName, new[] { ModInitials }, new[] { "Thunderstore" }, new[] { "https://thunderstore.io/c/rounds/p/ModAuthor/" });
            // The empty action means nothing extra runs when the menu button is pressed, and
            // BuildMenu fills the page.
            Unbound.RegisterMenu(ModName, () => { }, BuildMenu, null, true);
        }

        private static void BuildMenu(GameObject menu)
        {
            MenuHandler.CreateText(ModName, menu, out _, 60, forceUpper: false);
            MenuHandler.CreateText("See how a card changes your stats before you take it", menu, out _, 25, forceUpper: false, color: Color.gray);
            // Single-space text lines only add vertical gaps between controls.
            MenuHandler.CreateText(" ", menu, out _, 15);
            MenuHandler.CreateToggle(Enabled.Value, "Show stat preview", menu, v => Enabled.Value = v, 40, forceUpper: false);
            // Rounds to the nearest 0.05; for example 1.13 × 20 = 22.6, which rounds to 23 and
            // gives 1.15.
            MenuHandler.CreateSlider("Panel size", menu, 30, 0.7f, 1.5f, Scale.Value, v => Scale.Value = Mathf.Round(v * 20f) / 20f, out _, forceUpper: false);
            MenuHandler.CreateToggle(PercentOfBase.Value, "Modded % = share of starting stats", menu, v => PercentOfBase.Value = v, 30, forceUpper: false);
            MenuHandler.CreateText("Leave off unless a card pack's % values look too high.", menu, out _, 20, forceUpper: false, color: Color.gray);
            MenuHandler.CreateText(" ", menu, out _, 15);
            // The null-conditional skips the demo if no PreviewUI instance is set.
            MenuHandler.CreateButton("Show example", menu, () => PreviewUI.Instance?.ShowDemo(), 35, forceUpper: false);
            MenuHandler.CreateText(" ", menu, out _, 15);
            MenuHandler.CreateText("Made by ModAuthor", menu, out _, 20, forceUpper: false, color: Color.gray);
        }
    }
}
