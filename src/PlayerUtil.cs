/*
 * Classifies Player objects for the preview: whether this client owns them, whether they are
 * alive, and whether they are bots. Bot detection first checks an optional bot flag from the
 * RoundsWithBots mod, read by reflection, and then scans for PlayerAI components. Positive results
 * are cached by instance id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CardStatPreview
{
    internal static class PlayerUtil
    {
        /// <summary>
        /// Keyed by Unity instance id. Only true is ever stored, so a player not yet seen as a bot
        /// is checked again on every call. A player marked as a bot stays marked while the
        /// dictionary lives.
        /// </summary>
        private static readonly Dictionary<int, bool> s_botCache = new Dictionary<int, bool>();
        /// <summary>
        /// Set before the lookups run, so the type search happens once even when both types are
        /// missing.
        /// </summary>
        private static bool s_rwbLookedUp;
        private static MethodInfo? s_rwbGetData;
        private static PropertyInfo? s_rwbIsBot;

        /// <summary>
        /// Any null link in the chain yields false instead of throwing.
        /// </summary>
        internal static bool IsMine(Player p)
            => p != null && p.data != null && p.data.view != null && p.data.view.IsMine;

        /// <summary>
        /// A disabled player object also counts as not alive.
        /// </summary>
        internal static bool IsAlive(Player p)
            => p != null && p.data != null && !p.data.dead && p.gameObject.activeInHierarchy;

        internal static bool IsLocalHuman(Player p) => IsMine(p) && !IsBot(p);

        internal static bool IsBot(Player p)
        {
            // A null player or null data returns false and is not cached.
            if (p == null || p.data == null) return false;
            int id = p.GetInstanceID();
            // A cached false is impossible, so a miss falls through to a fresh check.
            if (s_botCache.TryGetValue(id, out bool cached) && cached) return true;
            bool bot = HasRwbBotFlag(p) || HasAiComponent(p);
            if (bot) s_botCache[id] = true;
            return bot;
        }

        // Bots carry a component whose type name starts with "PlayerAI".
        private static bool HasAiComponent(Player p)
        {
            // The true argument includes inactive children in the scan.
            MonoBehaviour[] all = p.gameObject.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour c in all)
            {
                if (c == null) continue;
                if (c.GetType().Name.StartsWith("PlayerAI", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // Bots may also carry the RoundsWithBots additional-data flag. The extension
        // class only exists when that mod is loaded; resolved once by name so this file
        // compiles and still detects the PlayerAI marker when the flag type is absent.
        private static bool HasRwbBotFlag(Player p)
        {
            if (!s_rwbLookedUp)
            {
                s_rwbLookedUp = true;
                // TypeByName returns null when the mod is not loaded, which leaves both members
                // null.
                Type? ext = AccessTools.TypeByName("RoundsWithBots.Extensions.CharacterDataExtension");
                s_rwbGetData = ext != null
                    ? AccessTools.Method(ext, "GetAdditionalData")
                    : null;
                Type? data = AccessTools.TypeByName("RoundsWithBots.Extensions.CharacterDataAdditionalData");
                s_rwbIsBot = data != null ? AccessTools.Property(data, "IsBot") : null;
            }
            if (s_rwbGetData == null || s_rwbIsBot == null) return false;
            try
            {
                // GetAdditionalData is a static extension method, so the target is null and the
                // CharacterData is its only argument.
                object? ad = s_rwbGetData.Invoke(null, new object[] { p.data });
                return ad != null && (bool)s_rwbIsBot.GetValue(ad, null);
            }
            catch
            {
                // Any failure in the invoke or the bool cast counts as not a bot.
                return false;
            }
        }
    }
}
