// The start. The plug-in has none of its own: the game's mod loader creates it and the game
// drives it. This program plays both (the hosts are stand-ins, see stubs/) and prints what a
// player would see. Every figure printed comes from the plug-in's own code.
using System;
using System.Linq;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The loader adds the plug-in to a GameObject; the first frame runs its Start.
var plugin = new GameObject("BepInEx_Manager").AddComponent<CardStatPreview.CardStatPreview>();
// In this first step the plug-in's Start runs, followed by its first LateUpdate, before any player
// or card exists.
Frame.Step();

// The game: its font, and the local player, whose gun earlier cards have already raised.
new TMP_FontAsset { name = "Gravity-Book SDF", characters = " ~%./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz→" };
// All of these components sit on one object, so each GetComponent call on playerGO below finds one
// of them, and the links set on data point back into this same object.
var playerGO = new GameObject("Player", typeof(Player), typeof(CharacterData), typeof(WeaponHandler), typeof(CharacterStatModifiers), typeof(HealthHandler), typeof(Block));
var data = playerGO.GetComponent<CharacterData>();
// The gun is a child of the player, and its ammo component sits one level further down, on a
// grandchild.
var gun = Child("Gun", playerGO.transform).AddComponent<Gun>();
Child("Ammo", gun.transform).AddComponent<GunAmmo>();
gun.damage = 1.2f;
gun.attackSpeed = 0.3f;
gun.numberOfProjectiles = 1;
data.weaponHandler = playerGO.GetComponent<WeaponHandler>();
data.weaponHandler.gun = gun;
data.stats = playerGO.GetComponent<CharacterStatModifiers>();
data.healthHandler = playerGO.GetComponent<HealthHandler>();
data.block = playerGO.GetComponent<Block>();
// IsMine marks this as the player on this machine; the assignments above wire the components of
// playerGO into data.
data.view = new PhotonView { IsMine = true };
var player = playerGO.GetComponent<Player>();
player.data = data;
// This card is already held; its only stat is one text line, and it gets no Gun component.
var thorns = new GameObject("Held card", typeof(CardInfo)).GetComponent<CardInfo>();
thorns.cardStats = new[] { new CardInfoStat { stat = "Thorns", amount = "+10%", positive = true } };
data.currentCards.Add(thorns);
// Registering the player in the PlayerManager's list makes it reachable from there, not only
// through this local variable.
new GameObject("PlayerManager", typeof(PlayerManager)).GetComponent<PlayerManager>().players.Add(player);

// Three cards dealt: one with a Gun component, a modded one with only text lines, and one that
// changes nothing.
var bigGun = Card("Big Gun", 560f);
// These values sit on the card's own Gun component, separate from the player's gun, which was set
// to 1.2 and 0.3 above.
var cardGun = bigGun.AddComponent<Gun>();
cardGun.damage = 1.5f;
cardGun.attackSpeed = 0.7f;
cardGun.ammo = 3;
var modded = Card("Glass Cannon+", 960f);
modded.GetComponent<CardInfo>().cardStats = new[]
{
    new CardInfoStat { stat = "Damage", amount = "+50%", positive = true },
    new CardInfoStat { stat = "Reload time", amount = "0.5s", positive = true },
    new CardInfoStat { stat = "Thorns", amount = "+15%", positive = true },
};
// This card gets neither a Gun component nor text lines.
var plain = Card("Lucky Charm", 1360f);
var choice = new GameObject("CardChoice", typeof(CardChoice)).GetComponent<CardChoice>();
// This starts the pick among the three dealt cards; the loop below then highlights each of them in
// turn.
choice.StartPick(0, PickerType.Player, bigGun, modded, plain);

foreach (var card in new[] { bigGun, modded, plain })
{
    // Each card is selected the way a networked call would select it, then 30 frames are stepped
    // before the panel is read.
    card.GetComponent<CardInfo>().RPCA_ChangeSelected(true);
    Run(0.5f);
    PrintPanel($"Highlighting {card.name}");
}

// Find matches by object name, so the plug-in's button must carry exactly this name; anchorMin is
// printed to show which screen corner holds the button.
var toggle = Find<Image>("Preview Toggle");
Console.WriteLine($"Corner button: anchored at ({toggle.rectTransform.anchorMin.x}, {toggle.rectTransform.anchorMin.y}), offset {toggle.rectTransform.anchoredPosition}");
// No input module runs here, so hover and click go straight to the first component on the button's
// object that implements each handler.
toggle.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
Console.WriteLine($"Hovering it shows \"{Find<TextMeshProUGUI>("Hint").text}\"");
toggle.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
Run(0.1f);
// The hint is read again after the click to show how it changed.
PrintPanel($"Left click on the corner button (hint now \"{Find<TextMeshProUGUI>("Hint").text}\")");
toggle.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
Run(0.5f);
PrintPanel("Another left click");

// The options menu is opened from the escape menu, which hides the panel and the button.
EscapeMenuHandler.isEscMenu = true;
var menu = Unbound.OpenMenu("Card Stat Preview");
Console.WriteLine("Options menu:");
foreach (var text in menu.GetComponentsInChildren<TextMeshProUGUI>(false))
{
    // The kind is read from a Toggle, a Slider or a Button on the label's own object, checked in
    // that order; a label with none of them counts as plain text.
    var kind = text.GetComponent<Toggle>() is Toggle t ? $"toggle, {(t.isOn ? "on" : "off")}"
        : text.GetComponent<Slider>() is Slider s ? $"slider {s.minValue} to {s.maxValue}, at {s.value}"
        : text.GetComponent<Button>() != null ? "button" : "text";
    Console.WriteLine($"  [{kind}] \"{text.text}\"");
}
// Setting value raises the slider's onValueChanged; the entry read next shows what was stored from
// it.
Control<Slider>("Panel size").value = 1.037f;
// If no float entry exists under General/Scale, TryGetEntry leaves scale null.
plugin.Config.TryGetEntry<float>("General", "Scale", out var scale);
Console.WriteLine($"Panel size moved to 1.037; stored as {scale.Value}");
// A Toggle raises its listeners only when isOn actually changes, so this takes effect only if the
// option was off before.
Control<Toggle>("Modded % = share of starting stats").isOn = true;
Console.WriteLine("\"Modded % = share of starting stats\" turned on");
EscapeMenuHandler.isEscMenu = false;
// The same card is highlighted again so the panel is built anew with the option now on.
modded.GetComponent<CardInfo>().RPCA_ChangeSelected(true);
Run(0.5f);
PrintPanel("Highlighting Glass Cannon+ again");

EscapeMenuHandler.isEscMenu = true;
// Control finds the Button whose own text equals this label; a left click makes that Button invoke
// its onClick.
Control<Button>("Show example").OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
Run(0.5f);
PrintPanel("\"Show example\" pressed in the options menu");
// Five seconds are 300 steps.
Run(5f);
PrintPanel("5 s later");
EscapeMenuHandler.isEscMenu = false;

choice.RPCA_DoEndPick();
Run(1.2f);
PrintPanel("Pick ended, 1.2 s later");
// Destroyed objects leave Object.Live, so Find returns null once the button has been destroyed.
Console.WriteLine(Find<Image>("Preview Toggle") == null ? "Corner button: gone" : "Corner button: still there");

// Steps frames at 60 per second.
static void Run(float seconds)
{
    // The loop runs while i is below seconds × 60, so 0.5 s gives 30 steps of 1/60 s each.
    for (var i = 0; i < seconds * 60f; i++) Frame.Step();
}

static GameObject Child(string name, Transform parent, params Type[] types)
{
    var go = new GameObject(name, types);
    go.transform.SetParent(parent, false);
    return go;
}

// A card standing at screen x, with its name on a nameplate.
static GameObject Card(string name, float x)
{
    var card = new GameObject(name, typeof(CardInfo), typeof(CardVisuals));
    // The card's root is a plain Transform, so its world position is exactly (x, 620, 0), and the
    // three cards stand 400 apart.
    card.transform.localPosition = new Vector3(x, 620f, 0f);
    card.GetComponent<CardInfo>().cardName = name;
    var plate = Child("Nameplate", card.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
    plate.rectTransform.sizeDelta = new Vector2(220f, 40f);
    var text = Child("Name", plate.transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
    text.rectTransform.sizeDelta = new Vector2(200f, 30f);
    text.text = name;
    text.fontSize = 24f;
    return card;
}

// All live objects are searched, inactive ones included; the first object with the name wins, and
// null means there is none.
static T Find<T>(string name) where T : Component
    => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(c => c.name == name);

// First throws when no control has this label, so a renamed option fails right here.
static T Control<T>(string label) where T : Component
    => Resources.FindObjectsOfTypeAll<T>().First(c => c.GetComponent<TextMeshProUGUI>().text == label);

static void PrintPanel(string when)
{
    Console.WriteLine();
    Console.WriteLine(when + ":");
    var panel = Find<RectTransform>("Panel");
    // If the panel is absent or hidden, a marker is printed instead of rows.
    if (panel == null || !panel.gameObject.activeInHierarchy)
    {
        Console.WriteLine("  (no panel)");
        return;
    }
    // The title is looked up by name anywhere, not only under the panel.
    Console.WriteLine($"  {Find<TextMeshProUGUI>("Title").text}");
    foreach (var row in panel.gameObject.GetComponentsInChildren<RectTransform>(false).Where(r => r.name == "Row"))
    {
        // These are the row's active text cells in depth-first order; four of them are read, and
        // cell 3 is the one whose colour is judged.
        var cells = row.gameObject.GetComponentsInChildren<TextMeshProUGUI>(false);
        var c = cells[3].color;
        // The tone compares red with green: (0.3, 0.9) gives green, (0.9, 0.3) gives red, and any
        // pair within 0.2 of each other is plain.
        var tone = c.g > c.r + 0.2f ? "green" : c.r > c.g + 0.2f ? "red" : "plain";
        // Cell 0 is left-aligned in 16 columns and cell 1 is right-aligned in 8.
        Console.WriteLine($"  {cells[0].text,-16}{cells[1].text,8} {cells[2].text} {cells[3].text,-8} ({tone})");
    }
    foreach (var line in panel.gameObject.GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.name == "Empty" || t.name == "Foot"))
        Console.WriteLine($"  {line.text}");
    // anchoredPosition is measured from the panel's anchor; alpha and scale are printed to two
    // decimal places.
    Console.WriteLine($"  at {panel.anchoredPosition} from the screen's centre, alpha {panel.GetComponent<CanvasGroup>().alpha:0.00}, scale {panel.localScale.x:0.00}");
}
