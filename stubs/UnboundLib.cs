// Stand-in for UnboundLib, the game's modding library, which can't run here: its registries keep
// what they are given, so the host can open a registered menu, and MenuHandler adds menu items
// with working Toggle, Slider and Button controls.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        public static readonly List<string> ClientSideMods = new List<string>();
        public static readonly Dictionary<string, string[]> Credits = new Dictionary<string, string[]>();
        public static readonly List<(string name, UnityAction buttonAction, Action<GameObject> guiAction)> Menus = new List<(string, UnityAction, Action<GameObject>)>();

        public static void RegisterClientSideMod(string GUID) => ClientSideMods.Add(GUID);

        /// <summary>
        /// linkTexts and linkURLs are dropped here, while UnboundLib lists them as links beside the
        /// credits.
        /// </summary>
        public static void RegisterCredits(string modName, string[] credits, string[] linkTexts, string[] linkURLs) => Credits[modName] = credits;

        /// <summary>
        /// parentForMenu and showInPauseMenu are ignored here, while UnboundLib uses them to place
        /// the menu and to decide whether it shows in the pause menu.
        /// </summary>
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parentForMenu, bool showInPauseMenu)
            => Menus.Add((name, buttonAction, guiAction));

        // The host's part: builds the newest menu registered under name into a new object.
        public static GameObject OpenMenu(string name)
        {
            var menu = new GameObject(name, typeof(RectTransform));
            Menus.Last(m => m.name == name).guiAction(menu);
            return menu;
        }
    }
}

namespace UnboundLib.Utils.UI
{
    // Each item is a child of the menu, holding its label and its control.
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60, bool forceUpper = true, Color? color = null)
        {
            var item = new GameObject(text, typeof(RectTransform));
            item.transform.SetParent(parent.transform, false);
            uGUI = item.AddComponent<TextMeshProUGUI>();
            uGUI.text = forceUpper ? text.ToUpperInvariant() : text;
            uGUI.fontSize = fontSize;
            uGUI.color = color ?? Color.white;
            return item;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction, int fontSize = 60, bool forceUpper = true)
        {
            var toggle = CreateText(text, parent, out _, fontSize, forceUpper).AddComponent<Toggle>();
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(onValueChangedAction);
            return toggle.gameObject;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
            UnityAction<float> onValueChangedAction, out Slider slider, bool forceUpper = true)
        {
            slider = CreateText(text, parent, out _, fontSize, forceUpper).AddComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.value = defaultValue;
            slider.onValueChanged.AddListener(onValueChangedAction);
            return slider.gameObject;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction, int fontSize = 60, bool forceUpper = true)
        {
            var button = CreateText(text, parent, out _, fontSize, forceUpper).AddComponent<Button>();
            button.onClick.AddListener(onClickAction);
            return button.gameObject;
        }
    }
}
