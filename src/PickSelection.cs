using HarmonyLib;
using UnityEngine;

namespace CardStatPreview
{
    // Tracks the card most recently selected in the current pick. It is cleared when the
    // selection is withdrawn or when picking ends.
    internal static class PickSelection
    {
        internal static GameObject? Current { get; private set; }

        internal static void Clear() => Current = null;

        [HarmonyPatch(typeof(CardInfo), "RPCA_ChangeSelected")]
        private static class ChangeSelectedPatch
        {
            private static void Postfix(CardInfo __instance, bool setSelected)
            {
                if (__instance == null) return;
                // A deselect clears only when it names the current card, so a late deselect of
                // another card keeps the newer selection.
                GameObject go = __instance.gameObject;
                if (setSelected) Current = go;
                else if (Current == go) Current = null; // deselect => not previewing anything
            }
        }

        [HarmonyPatch(typeof(CardChoice), "RPCA_DoEndPick")]
        private static class EndPickPatch
        {
            /// <summary>
            /// Both end-of-pick paths clear before the game's handler runs, so no preview outlives
            /// the pick.
            /// </summary>
            private static void Prefix() => Current = null;
        }

        [HarmonyPatch(typeof(CardChoice), "RPCA_DonePicking")]
        private static class DonePickingPatch
        {
            private static void Prefix() => Current = null;
        }
    }
}
