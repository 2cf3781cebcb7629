using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in and the game stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardStatPreview.Tests
{
    // Plays the loader and the game for the tests, and reads the panel as a player sees it.
    internal static class Host
    {
        // A restart: the old scene is gone and the loader adds the plug-in anew.
        internal static CardStatPreview Load()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so hidden panels, the player
            // manager and old cards are destroyed too.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
            // The private static flag that the Failures test sees set after repeated errors; if it
            // stayed true, every later test would start with the preview switched off.
            AccessTools.StaticFieldRefAccess<PreviewUI, bool>("broken") = false;
            // Tests set the escape-menu flag directly, and it is static, so it is cleared here as
            // well.
            EscapeMenuHandler.isEscMenu = false;
            // Step once so the plug-in's first frame has run before a test reads its settings or
            // UI.
            var plugin = new GameObject("BepInEx_Manager").AddComponent<CardStatPreview>();
            Frame.Step();
            return plugin;
        }

        // A player with the base gun (55 damage, 0.30 s, 3 ammo, 2 s reload), stats and block.
        internal static Player Player(int id = 0, int team = 0, bool mine = true, params CardInfoStat[] held)
        {
            var go = new GameObject("Player", typeof(Player), typeof(CharacterData), typeof(WeaponHandler), typeof(CharacterStatModifiers), typeof(HealthHandler), typeof(Block));
            var d = go.GetComponent<CharacterData>();
            var gun = Child("Gun", go, typeof(Gun)).GetComponent<Gun>();
            // The ammo part is a child of the gun because readers find it with
            // GetComponentInChildren; destroying it leaves ammo unshown.
            Child("Ammo", gun.gameObject, typeof(GunAmmo));
            gun.attackSpeed = 0.3f;
            gun.numberOfProjectiles = 1;
            d.weaponHandler = go.GetComponent<WeaponHandler>();
            d.weaponHandler.gun = gun;
            d.stats = go.GetComponent<CharacterStatModifiers>();
            d.healthHandler = go.GetComponent<HealthHandler>();
            d.block = go.GetComponent<Block>();
            // IsMine marks the local player; a team pick relies on it to choose whose stats to
            // show.
            d.view = new PhotonView { IsMine = mine };
            // All held lines sit on one card; held Thorns lines are summed, so several lines on
            // one card still stack.
            if (held.Length > 0) d.currentCards.Add(Card("Held", held).GetComponent<CardInfo>());
            var p = go.GetComponent<Player>();
            p.data = d;
            p.playerID = id;
            p.teamID = team;
            // The manager is created only for the first player after a Load; later players join
            // its list in call order.
            if (PlayerManager.instance == null) new GameObject("PlayerManager", typeof(PlayerManager));
            PlayerManager.instance.players.Add(p);
            return p;
        }

        // A card standing at screen (x, 620), with its name on a 220 x 40 nameplate.
        internal static GameObject Card(string name, params CardInfoStat[] lines)
        {
            // Cards start at the same screen position; placement tests move the transform to check
            // that the panel follows.
            var card = new GameObject(name, typeof(CardInfo), typeof(CardVisuals));
            card.transform.localPosition = new Vector3(960f, 620f, 0f);
            card.GetComponent<CardInfo>().cardName = name;
            card.GetComponent<CardInfo>().cardStats = lines;
            var plate = Child("Nameplate", card, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            // The 220-unit width matters: the panel's gap under the nameplate includes a tenth of
            // this width, 22.
            plate.rectTransform.sizeDelta = new Vector2(220f, 40f);
            var text = Child("Name", plate.gameObject, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            text.rectTransform.sizeDelta = new Vector2(200f, 30f);
            text.text = name;
            text.fontSize = 24f;
            return card;
        }

        /// <summary>
        /// An unsigned amount takes its direction from positive, so "0.5s" reload with positive
        /// true is read as -0.5.
        /// </summary>
        internal static CardInfoStat Line(string stat, string amount, bool positive = true)
            => new CardInfoStat { stat = stat, amount = amount, positive = positive };

        internal static GameObject Child(string name, GameObject parent, params System.Type[] types)
        {
            var go = new GameObject(name, types);
            // worldPositionStays false keeps the child's local position at zero under its parent.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Defaults to a pick by a single player; team picks use the overload below.
        /// </summary>
        internal static CardChoice Pick(int picker, params GameObject[] cards) => Pick(picker, PickerType.Player, cards);

        internal static CardChoice Pick(int picker, PickerType type, params GameObject[] cards)
        {
            var cc = new GameObject("CardChoice", typeof(CardChoice)).GetComponent<CardChoice>();
            // The picker number must match a player's playerID (or teamID for a team pick) for the
            // panel to find whose stats to use.
            cc.StartPick(picker, type, cards);
            return cc;
        }

        internal static void Select(GameObject card, bool on = true)
        {
            // Calls the same RPC the game uses, so the selection patch sees it, then runs half a
            // second, long enough for the fade-in to finish.
            card.GetComponent<CardInfo>().RPCA_ChangeSelected(on);
            Run(0.5f);
        }

        internal static void Run(float seconds)
        {
            // 60 steps per simulated second, so Run(0.5f) is 30 steps.
            for (var i = 0; i < seconds * 60f; i++) Frame.Step();
        }

        /// <summary>
        /// Returns the first object with that exact name, inactive ones included, or null when none
        /// exists.
        /// </summary>
        internal static T Find<T>(string name) where T : Object
            => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);

        internal static RectTransform Panel => Find<RectTransform>("Panel");
        /// <summary>
        /// Checks only activeSelf, so a panel that is still fading out counts as shown.
        /// </summary>
        internal static bool Shown => Panel != null && Panel.gameObject.activeSelf;
        internal static float Alpha => Panel.GetComponent<CanvasGroup>().alpha;
        internal static string Title => Find<TextMeshProUGUI>("Title").text;
        /// <summary>
        /// activeInHierarchy is false if any parent is hidden, not just the object itself.
        /// </summary>
        internal static bool Visible(string name) => Find<TextMeshProUGUI>(name).gameObject.activeInHierarchy;

        // Each visible row as "name before after colour".
        internal static string[] Rows()
            => Panel.gameObject.GetComponentsInChildren<RectTransform>(false).Where(r => r.name == "Row").Select(r =>
            {
                // Only active cells; index 0 is the name, 1 the old value and 3 the new value, and
                // cell 2 is skipped.
                var cells = r.gameObject.GetComponentsInChildren<TextMeshProUGUI>(false);
                var c = cells[3].color;
                // The colour is judged by whether green outweighs red, not by exact values.
                return $"{cells[0].text} {cells[1].text} {cells[3].text} {(c.g > c.r ? "green" : "red")}";
            }).ToArray();
    }
}
