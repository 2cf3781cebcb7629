/*
 * Shows a floating panel under the card a player is hovering during a card pick, listing each
 * stat's value before and after taking that card, plus a small corner button that turns the
 * preview on and off. Each LateUpdate runs Tick, which finds the highlighted card through Harmony
 * field references into CardChoice and recomputes the shared PreviewResult when the card, the
 * picker or the picker's card count changes. It measures the card's nameplate once in the card's
 * local space, then projects those anchor points onto an overlay canvas every frame so the panel
 * follows the card with smoothed movement and alpha fades. The canvas, panel and rows are built on
 * first need and kept; the toggle button, and any EventSystem it had to create, exist only while a
 * pick is open plus a one-second grace. Exceptions hide the panel, and once more than 20 have been
 * caught the preview stays off until restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CardStatPreview
{
    /// <summary>
    /// Awake stores the component in Instance, so the most recently awakened instance is the one
    /// reachable from outside.
    /// </summary>
    internal sealed class PreviewUI : MonoBehaviour
    {
        internal static PreviewUI Instance { get; private set; }

        // --- Card pick internals ---
        private static AccessTools.FieldRef<CardChoice, List<GameObject>> spawnedCardsRef;
        /// <summary>
        /// Delegates that read private CardChoice fields by name; they are static, shared by every
        /// instance, and resolved in Awake. If any lookup throws, broken is set and LateUpdate
        /// keeps the panel hidden.
        /// </summary>
        private static AccessTools.FieldRef<CardChoice, int> selectedRef;
        private static AccessTools.FieldRef<CardChoice, bool> isPlayingRef;
        private static AccessTools.FieldRef<CardChoice, PickerType> pickerTypeRef;

        /// <summary>
        /// Static, so it outlives the component; only ever set to true, which keeps the preview off
        /// until the game restarts.
        /// </summary>
        private static bool broken;
        /// <summary>
        /// Exceptions caught in LateUpdate: the first three are logged with their stack, and more
        /// than 20 set broken.
        /// </summary>
        private int errors;

        /// <summary>
        /// -1 means nothing is shown; CardCount never returns a negative value, so any real count
        /// differs from it and forces a rebuild.
        /// </summary>
        private int shownCardCount = -1;
        /// <summary>
        /// Unscaled time until which the demo panel stays up; -1 means no demo.
        /// </summary>
        private float demoUntil = -1f;
        /// <summary>
        /// Starting at -10 puts the last pick more than ButtonGrace in the past, so no toggle is
        /// kept alive at startup.
        /// </summary>
        private float lastPicking = -10f;

        // --- UI ---
        private GameObject canvasGO;
        private RectTransform canvasRT;
        private RectTransform panel;
        private CanvasGroup group;
        private TextMeshProUGUI title;
        private readonly List<Row> rows = new List<Row>();
        private TextMeshProUGUI empty;
        private TextMeshProUGUI foot;
        /// <summary>
        /// Swapped for a Unicode arrow in EnsureUI when the loaded font has that glyph.
        /// </summary>
        private string arrow = ">";

        // --- Following ---
        private GameObject shownCard;
        /// <summary>
        /// Together with shownCard and shownCardCount, identifies what the current result was
        /// computed for.
        /// </summary>
        private Player shownPlayer;
        /// <summary>
        /// While false, the next shown frame snaps pos to the target instead of sliding toward it.
        /// </summary>
        private bool hasPos;
        private Vector2 pos;
        /// <summary>
        /// Transform whose local space holds bottomLeft and bottomRight; ToCardRect converts into
        /// it, so Measure sets it before any conversion.
        /// </summary>
        private Transform cardRoot;
        /// <summary>
        /// Camera of the card's world-space canvas; null when only overlay canvases were found,
        /// which RectTransformUtility treats as screen space.
        /// </summary>
        private Camera cardCam;

        // Card measurements in the card's local space.
        private Vector3 bottomLeft;     // below the nameplate's bottom edge
        private Vector3 bottomRight;
        /// <summary>
        /// False until a nameplate is found; Tick retries Measure at most every 0.2 s while it
        /// stays false.
        /// </summary>
        private bool measured;
        private float lastMeasure;

        // --- Toggle button ---
        private GameObject toggleGO;
        private Image toggleFill;
        private Image toggleBorder;
        private TextMeshProUGUI toggleText;
        private TextMeshProUGUI toggleHint;
        /// <summary>
        /// Created by EnsureToggle only when no EventSystem existed, and destroyed together with
        /// the toggle, so an existing EventSystem is left alone.
        /// </summary>
        private GameObject ownEventSystem;
        /// <summary>
        /// Seconds the toggle survives after a pick ends.
        /// </summary>
        private const float ButtonGrace = 1f;

        /// <summary>
        /// One result object reused by every Rebuild and by ShowDemo; Fill shows whatever was
        /// written into it last.
        /// </summary>
        private readonly PreviewResult result = new PreviewResult();
        /// <summary>
        /// Scratch buffer shared by GetWorldCorners and both ToCardRect overloads; each call
        /// overwrites it.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Scratch list for Measure, cleared before and after use.
        /// </summary>
        private readonly List<Graphic> graphics = new List<Graphic>(64);

        private static readonly Color BorderColor = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color FillColor = new Color(0.055f, 0.067f, 0.090f, 0.95f);
        private static readonly Color Divider = new Color(1f, 1f, 1f, 0.08f);
        private static readonly Color TextMain = new Color(0.93f, 0.94f, 0.96f, 1f);
        private static readonly Color Muted = new Color(0.56f, 0.60f, 0.67f, 1f);
        private static readonly Color Dim = new Color(0.74f, 0.77f, 0.82f, 1f);
        private static readonly Color Good = new Color(0.44f, 0.86f, 0.52f, 1f);
        private static readonly Color Bad = new Color(0.96f, 0.43f, 0.43f, 1f);

        // Column widths, shared by every row so the values line up.
        private const float NameWidth = 150f;
        private const float BeforeWidth = 70f;
        private const float ArrowWidth = 20f;
        private const float AfterWidth = 82f;
        private const float ColGap = 6f;
        private const float PadX = 16f;
        /// <summary>
        /// With the values above: 150 + 70 + 20 + 82 + 3 × 6 + 2 × 16 = 372 canvas units, three
        /// gaps for four columns plus side padding.
        /// </summary>
        private const float PanelWidth = NameWidth + BeforeWidth + ArrowWidth + AfterWidth + ColGap * 3f + PadX * 2f;
        /// <summary>
        /// Distances are in canvas units, which the CanvasScaler relates to a 1920×1080 reference.
        /// </summary>
        private const float Gap = 14f;      // between panel and card
        private const float Margin = 12f;
        /// <summary>
        /// Alpha change per second: a full fade in takes about 0.11 s (1/9) and a fade out about
        /// 0.07 s (1/14).
        /// </summary>
        private const float FadeIn = 9f;
        private const float FadeOut = 14f;
        /// <summary>
        /// Rate of the exponential follow in Tick: at 60 fps each frame closes 1 − e^(−16/60) ≈ 23%
        /// of the remaining distance, whatever the frame rate.
        /// </summary>
        private const float Follow = 16f;

        private void Awake()
        {
            Instance = this;
            try
            {
                spawnedCardsRef = AccessTools.FieldRefAccess<CardChoice, List<GameObject>>("spawnedCards");
                selectedRef = AccessTools.FieldRefAccess<CardChoice, int>("currentlySelectedCard");
                isPlayingRef = AccessTools.FieldRefAccess<CardChoice, bool>("isPlaying");
                pickerTypeRef = AccessTools.FieldRefAccess<CardChoice, PickerType>("pickerType");
            }
            catch (Exception e)
            {
                broken = true;
                CardStatPreview.Log.LogError($"Card pick fields not found, preview disabled: {e.Message}");
            }
        }

        /// <summary>
        /// The canvas holds the panel and, while it exists, the toggle, so destroying it removes
        /// the whole UI.
        /// </summary>
        private void OnDestroy()
        {
            DestroyToggle();
            if (canvasGO != null)
                Destroy(canvasGO);
        }

        // Runs after the cards have moved this frame.
        private void LateUpdate()
        {
            // While broken, every frame only makes sure the panel is hidden.
            if (broken)
            {
                HideNow();
                return;
            }
            try
            {
                // Unscaled time, so fading and following keep working when the game's time scale
                // is slowed or paused.
                Tick(Time.unscaledDeltaTime);
            }
            catch (Exception e)
            {
                HideNow();
                ForgetShown();
                // Also resets shown state so the next successful frame rebuilds from scratch.
                if (++errors <= 3)
                    CardStatPreview.Log.LogWarning($"Preview hidden after an error: {e}");
                if (errors > 20)
                {
                    broken = true;
                    CardStatPreview.Log.LogError("Too many preview errors; Card Stat Preview turned itself off until restart.");
                }
            }
        }

        private void Tick(float dt)
        {
            // Runs before the Enabled check, so the button stays available to turn the preview
            // back on.
            UpdateToggle();

            var show = false;
            var target = Vector2.zero;

            if (CardStatPreview.Enabled.Value && TryGetHighlighted(out var player, out var card))
            {
                EnsureUI();
                // Rebuild when the card, the picker or the picker's card count changes.
                if (card != shownCard || player != shownPlayer || CardCount(player) != shownCardCount)
                    Rebuild(player, card);
                // Retries a failed measurement at most five times a second.
                if (!measured && Time.unscaledTime - lastMeasure > 0.2f)
                    Measure(card);
                // Shown only once a nameplate is known and both anchor points project onto the
                // canvas.
                show = measured && TryPlace(out target);
            }
            else if (demoUntil > Time.unscaledTime && panel != null)
            {
                show = true;
                target = Vector2.zero;
            }
            else
            {
                // Clearing the shown card forces a rebuild and a new measurement on the next
                // highlight.
                ForgetShown();
            }

            // Nothing has been built yet, so there is nothing to show or hide.
            if (panel == null) return;

            if (show)
            {
                // Reactivation starts transparent and snaps into place, so the panel never slides
                // in from its last position.
                if (!panel.gameObject.activeSelf)
                {
                    panel.gameObject.SetActive(true);
                    group.alpha = 0f;
                    hasPos = false;
                }
                if (!hasPos)
                {
                    pos = target;
                    hasPos = true;
                }
                else
                {
                    // Example: pos 0, target 100, dt 1/60 gives about 23.4 this frame.
                    pos = Vector2.Lerp(pos, target, 1f - Mathf.Exp(-Follow * dt));
                }
                // Only the displayed position is rounded; pos keeps its fraction so the smoothing
                // is not quantized.
                panel.anchoredPosition = new Vector2(Mathf.Round(pos.x), Mathf.Round(pos.y));
                group.alpha = Mathf.MoveTowards(group.alpha, 1f, FadeIn * dt);
            }
            else if (panel.gameObject.activeSelf)
            {
                // Fades out first and deactivates the panel once nearly transparent.
                group.alpha = Mathf.MoveTowards(group.alpha, 0f, FadeOut * dt);
                if (group.alpha <= 0.001f)
                    HideNow();
            }
        }

        // The card under the player's cursor while a card pick is open, plus whose cards
        // are being picked. Nothing to show outside a pick or behind the escape menu.
        private bool TryGetHighlighted(out Player player, out GameObject card)
        {
            player = null;
            card = null;

            var cc = CardChoice.instance;
            // Outside a pick the stored selection is dropped so a new pick starts without it.
            if (cc == null || !cc.IsPicking || cc.pickrID < 0)
            {
                PickSelection.Clear();
                return false;
            }
            // Behind the escape menu the selection is kept, unlike the no-pick case above.
            if (EscapeMenuHandler.isEscMenu) return false;

            player = Picker(cc);
            if (player == null) return false;

            // Cards still being dealt.
            if (isPlayingRef(cc)) return false;

            // The stored selection wins; otherwise the game's selected index is clamped into the
            // dealt cards, so index 5 with 3 cards gives the last card and -1 gives the first.
            card = PickSelection.Current;
            if (card == null)
            {
                var spawned = spawnedCardsRef(cc);
                if (spawned != null && spawned.Count > 0)
                    card = spawned[Mathf.Clamp(selectedRef(cc), 0, spawned.Count - 1)];
            }
            // A card that exists but is inactive counts as nothing highlighted.
            return card != null && card.activeInHierarchy;
        }

        // The picking player: for a team pick, the team member on this computer if any,
        // else the first member; for a player pick, that player.
        private static Player Picker(CardChoice cc)
        {
            var players = PlayerManager.instance != null ? PlayerManager.instance.players : null;
            if (players == null) return null;
            // pickrID holds a team ID for team picks and a player ID otherwise.
            var forTeam = pickerTypeRef(cc) == PickerType.Team;
            Player first = null;
            for (var i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.data == null) continue;
                if (forTeam ? p.teamID != cc.pickrID : p.playerID != cc.pickrID) continue;
                // The first match is kept unless a later member's view IsMine; with a remote
                // member A and a local member B, A is stored and then replaced by B.
                if (first == null || p.data.view != null && p.data.view.IsMine) first = p;
                // A player pick stops at the first player with that ID.
                if (!forTeam) break;
            }
            return first;
        }

        private static int CardCount(Player p)
        {
            if (p.data == null || p.data.currentCards == null) return 0;
            return p.data.currentCards.Count;
        }

        /// <summary>
        /// Clears only what was shown and measured; panel visibility is handled by HideNow.
        /// </summary>
        private void ForgetShown()
        {
            shownCard = null;
            shownPlayer = null;
            shownCardCount = -1;
            cardRoot = null;
            measured = false;
        }

        /// <summary>
        /// Drops the saved position too, so the next show snaps instead of sliding.
        /// </summary>
        private void HideNow()
        {
            if (panel != null && panel.gameObject.activeSelf)
            {
                group.alpha = 0f;
                panel.gameObject.SetActive(false);
            }
            hasPos = false;
        }

        private void Rebuild(Player player, GameObject card)
        {
            // When only the player or card count changed, the values are recomputed but the
            // nameplate geometry is kept.
            var same = card == shownCard;
            shownCard = card;
            shownPlayer = player;
            shownCardCount = CardCount(player);
            // Compute writes into the shared result, which Fill then reads.
            Preview.Compute(player, card, CardStatPreview.PercentOfBase.Value, result);
            Fill(result);
            if (!same)
                Measure(card);
        }

        private void Fill(PreviewResult r)
        {
            // An empty card name falls back to a generic title.
            title.text = string.IsNullOrEmpty(r.CardName) ? "IF YOU TAKE IT" : r.CardName;

            // EnsureUI creates one row per stat, so every listed stat has a row; rows past
            // r.Rows.Count are hidden. r.Rows gives display order, while Before, After and
            // Estimated are indexed by (int)id.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (i >= r.Rows.Count)
                {
                    if (row.Go.activeSelf) row.Go.SetActive(false);
                    continue;
                }
                var id = r.Rows[i];
                var b = r.Before[(int)id];
                var a = r.After[(int)id];
                var est = r.Estimated[(int)id];

                row.Name.text = StatDefs.Name(id);
                row.Before.text = StatDefs.Format(id, b);
                row.Arrow.text = arrow;
                // The "~" prefix matches the footnote shown when any value is estimated.
                row.After.text = (est ? "~" : "") + StatDefs.Format(id, a);
                row.After.color = ChangeColor(id, b, a);
                if (!row.Go.activeSelf) row.Go.SetActive(true);
            }

            // The empty message replaces the rows when there are none; the footnote needs at least
            // one row and one estimate.
            var anyRow = r.Rows.Count > 0;
            empty.gameObject.SetActive(!anyRow);
            foot.gameObject.SetActive(anyRow && r.AnyEstimated);

            // Scale is clamped to 0.7–1.5, so a setting of 2 shows at 1.5.
            panel.localScale = Vector3.one * Mathf.Clamp(CardStatPreview.Scale.Value, 0.7f, 1.5f);
            // Forced layout so panel.rect already has the new size when TryPlace reads it in the
            // same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        }

        /// <summary>
        /// Neutral stats stay in the main text color. Equal values count as "not up", so they show
        /// Bad for higher-is-better stats and Good for lower-is-better ones; reload 2 → 1.5 with
        /// lower better shows Good.
        /// </summary>
        private static Color ChangeColor(StatId id, float before, float after)
        {
            var better = StatDefs.Direction(id);
            if (better == Better.Neutral) return TextMain;
            var up = after > before;
            var good = better == Better.Higher ? up : !up;
            return good ? Good : Bad;
        }

        // ---------- measuring the held card ----------

        // Measured once per card. The card's toggled objects are left out of the
        // nameplate search.
        private void Measure(GameObject card)
        {
            // Stamping the attempt time throttles Tick's retries whatever the outcome.
            lastMeasure = Time.unscaledTime;
            measured = false;
            cardRoot = card.transform;
            cardCam = null;

            // Toggled objects are left out only of the plate search; their text still counts
            // toward the text area.
            var excluded = new HashSet<Transform>();
            var vis = card.GetComponentInChildren<CardVisuals>();
            if (vis != null && vis.objectsToToggle != null)
                foreach (var o in vis.objectsToToggle)
                    if (o != null) excluded.Add(o.transform);

            graphics.Clear();
            // Inactive children are left out.
            card.GetComponentsInChildren(false, graphics);

            // The topmost visible text is left out when there is other text; the rest
            // forms the text area.
            var glyphs = new List<Rect>();
            var head = float.MinValue;
            var headIndex = -1;
            foreach (var g in graphics)
            {
                // The first graphic on a non-overlay canvas decides the camera: that canvas's
                // worldCamera, or Camera.main when it has none.
                if (cardCam == null && g != null && g.canvas != null && g.canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    cardCam = g.canvas.worldCamera != null ? g.canvas.worldCamera : Camera.main;

                var text = g as TMP_Text;
                if (text == null || !text.enabled || string.IsNullOrEmpty(text.text)) continue;
                // Nearly transparent text and text with empty bounds are skipped.
                if (text.color.a < 0.05f) continue;
                var b = text.textBounds;
                if (b.size.x <= 0.0001f || b.size.y <= 0.0001f) continue;

                // textBounds are in the text's local space; converted here into the card's local
                // space.
                var r = ToCardRect(text.transform, b.min, b.max);
                glyphs.Add(r);
                // Tracks the text reaching highest on the card.
                if (r.yMax > head)
                {
                    head = r.yMax;
                    headIndex = glyphs.Count - 1;
                }
            }

            var textRect = new Rect();
            var hasText = false;
            for (var i = 0; i < glyphs.Count; i++)
            {
                // The topmost text is dropped only when other text exists; a single text forms the
                // area by itself.
                if (i == headIndex && glyphs.Count > 1) continue;
                textRect = hasText ? Union(textRect, glyphs[i]) : glyphs[i];
                hasText = true;
            }

            // The nameplate: the smallest filled graphic that brackets the text area,
            // otherwise a band just under the text.
            var plate = new Rect();
            var havePlate = false;
            if (hasText)
            {
                // Tolerance of 3% of the text height: a text area 10 units tall allows 0.3 units
                // of slack on each side.
                var sizePad = textRect.height * 0.03f;
                var area = float.MaxValue;
                foreach (var g in graphics)
                {
                    if (g == null || g is TMP_Text || !g.enabled) continue;
                    if (g.color.a < 0.05f) continue;
                    if (UnderAny(g.transform, excluded, cardRoot)) continue;
                    g.rectTransform.GetWorldCorners(corners);
                    var r = ToCardRect(corners);
                    // The graphic must enclose the text area, within that tolerance, on all four
                    // sides.
                    if (r.xMin > textRect.xMin + sizePad || r.xMax < textRect.xMax - sizePad ||
                        r.yMin > textRect.yMin + sizePad || r.yMax < textRect.yMax - sizePad)
                        continue;
                    // Graphics more than four times the text area's width or height are rejected,
                    // which leaves out large pieces such as a card-wide background.
                    if (r.height > textRect.height * 4f || r.width > textRect.width * 4f) continue;
                    var a = r.width * r.height;
                    // Of the remaining candidates, the smallest area wins.
                    if (a < area)
                    {
                        area = a;
                        plate = r;
                        havePlate = true;
                    }
                }
                if (!havePlate)
                {
                    // The fallback band extends below the text by 12% of its height: text spanning
                    // y 0 to 10 gives a plate from -1.2 to 10.
                    plate = Rect.MinMaxRect(textRect.xMin, textRect.yMin - textRect.height * 0.12f, textRect.xMax, textRect.yMax);
                    havePlate = true;
                }
            }
            graphics.Clear();
            // With no usable text, measured stays false and Tick retries after 0.2 s.
            if (!havePlate || plate.width <= 0f || plate.height <= 0f) return;

            // Anchor points below the plate, by a tenth of its width.
            var y = plate.yMin - plate.width * 0.10f;
            bottomLeft = new Vector3(plate.xMin, y, 0f);
            bottomRight = new Vector3(plate.xMax, y, 0f);
            measured = true;
        }

        // Card-space rect of a local box on a transform.
        private Rect ToCardRect(Transform t, Vector3 localMin, Vector3 localMax)
        {
            // The four corners of the local box at z = 0, taken to world space and then into card
            // space by the overload below.
            corners[0] = t.TransformPoint(new Vector3(localMin.x, localMin.y, 0f));
            corners[1] = t.TransformPoint(new Vector3(localMin.x, localMax.y, 0f));
            corners[2] = t.TransformPoint(new Vector3(localMax.x, localMax.y, 0f));
            corners[3] = t.TransformPoint(new Vector3(localMax.x, localMin.y, 0f));
            return ToCardRect(corners);
        }

        private Rect ToCardRect(Vector3[] world)
        {
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            for (var i = 0; i < 4; i++)
            {
                // Needs cardRoot set; the result is the axis-aligned bounds of the four corners in
                // card space.
                var p = cardRoot.InverseTransformPoint(world[i]);
                if (p.x < lo.x) lo.x = p.x;
                if (p.x > hi.x) hi.x = p.x;
                if (p.y < lo.y) lo.y = p.y;
                if (p.y > hi.y) hi.y = p.y;
            }
            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }

        /// <summary>
        /// Smallest rect containing both.
        /// </summary>
        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        /// <summary>
        /// Walks up from t through its parents, stopping before stop, which is itself never
        /// checked.
        /// </summary>
        private static bool UnderAny(Transform t, HashSet<Transform> set, Transform stop)
        {
            if (set.Count == 0) return false;
            for (var p = t; p != null && p != stop; p = p.parent)
                if (set.Contains(p)) return true;
            return false;
        }

        // The spot under the held card, in canvas space, re-evaluated every frame so the
        // panel rides the card.
        private bool TryPlace(out Vector2 center)
        {
            center = Vector2.zero;
            // The implicit bool test also catches a card object that Unity has destroyed.
            if (cardRoot == null || !cardRoot || canvasRT == null) return false;

            if (!ToCanvas(cardRoot.TransformPoint(bottomLeft), out var a)) return false;
            if (!ToCanvas(cardRoot.TransformPoint(bottomRight), out var c)) return false;

            // Anchored positions are measured from the canvas center, so the usable range is ±half
            // the canvas size.
            var half = canvasRT.rect.size * 0.5f;
            var s = panel.localScale.x;
            // panel.rect is unscaled, so the panel scale is applied to get its on-canvas size.
            var w = panel.rect.width * s;
            var h = panel.rect.height * s;

            var cx = (a.x + c.x) * 0.5f;
            // Example: anchors at y -100 and -110 with a panel 200 tall give cy = -110 - 14 - 100
            // = -224.
            var cy = Mathf.Min(a.y, c.y) - Gap - h * 0.5f;   // top edge Gap below the card's bottom edge
            // Clamping keeps the whole panel at least Margin inside the canvas edges.
            cx = Mathf.Clamp(cx, -half.x + Margin + w * 0.5f, half.x - Margin - w * 0.5f);
            cy = Mathf.Clamp(cy, -half.y + Margin + h * 0.5f, half.y - Margin - h * 0.5f);
            center = new Vector2(cx, cy);
            return true;
        }

        private bool ToCanvas(Vector3 world, out Vector2 local)
        {
            local = Vector2.zero;
            // Behind the camera projects mirrored; treat as not placeable this frame.
            if (cardCam != null && cardCam.WorldToViewportPoint(world).z < 0f) return false;
            // With a null camera this is the plain screen projection used for overlay content.
            var sp = RectTransformUtility.WorldToScreenPoint(cardCam, world);
            // The canvas is screen-space overlay, so no camera is passed for it.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRT, sp, null, out local);
        }

        // ---------- toggle button ----------

        // Shown while a pick is open, and hidden behind the escape menu.
        private void UpdateToggle()
        {
            var cc = CardChoice.instance;
            // A short grace period keeps the button across the gap between picks.
            var picking = cc != null && cc.IsPicking && cc.pickrID >= 0;
            if (picking) lastPicking = Time.unscaledTime;
            // Example: last pick seen at 10.0 s; at 10.8 s the button remains, at 11.1 s it is
            // destroyed.
            if (!picking && Time.unscaledTime - lastPicking > ButtonGrace)
            {
                DestroyToggle();
                return;
            }
            // During the grace period the button is left exactly as it is.
            if (!picking) return;

            EnsureToggle();
            // Behind the escape menu the button is only deactivated, not destroyed.
            var show = !EscapeMenuHandler.isEscMenu;
            if (toggleGO.activeSelf != show)
                toggleGO.SetActive(show);
        }

        private void EnsureToggle()
        {
            if (toggleGO != null) return;
            // The button is parented to the panel's canvas, so that canvas must exist first.
            EnsureUI();

            // Without an EventSystem the button gets no clicks; one is created here only
            // when none exists.
            if (EventSystem.current == null)
                ownEventSystem = new GameObject("CardStatPreview EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));

            toggleBorder = UIKit.Box(canvasGO.transform, BorderColor, 10, "Preview Toggle");
            toggleGO = toggleBorder.gameObject;
            var rt = toggleBorder.rectTransform;
            // Pivot and anchors at the bottom-right corner; the offset moves the 44-unit square 22
            // units in from both edges.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-22f, 22f);
            rt.sizeDelta = new Vector2(44f, 44f);
            // The border catches pointer events, which reach the ToggleButton on the same object.
            toggleBorder.raycastTarget = true;

            toggleFill = UIKit.Box(rt, FillColor, 9, "Fill");
            UIKit.Stretch(toggleFill.rectTransform, 1f, 1f, 1f, 1f);

            toggleText = UIKit.Text(rt, "?", 24f, TextMain, FontStyles.Bold, TextAlignmentOptions.Center, "Q");
            UIKit.Stretch(toggleText.rectTransform, 0f, 0f, 0f, 0f);

            // Anchored at the button's left middle with a right pivot, so the right-aligned hint
            // extends leftward, 10 units from the button.
            toggleHint = UIKit.Text(rt, "", 13f, Muted, FontStyles.Normal, TextAlignmentOptions.Right, "Hint");
            var hr = toggleHint.rectTransform;
            hr.anchorMin = new Vector2(0f, 0.5f);
            hr.anchorMax = new Vector2(0f, 0.5f);
            hr.pivot = new Vector2(1f, 0.5f);
            hr.anchoredPosition = new Vector2(-10f, 0f);
            hr.sizeDelta = new Vector2(200f, 24f);
            toggleHint.gameObject.SetActive(false);

            var click = toggleGO.AddComponent<ToggleButton>();
            click.Clicked = OnToggleClicked;
            // Hovering shows the hint and redraws the button with hover colors.
            click.Hover = h =>
            {
                if (toggleHint == null) return;
                toggleHint.gameObject.SetActive(h);
                RefreshToggle(h);
            };
            RefreshToggle(false);
        }

        private void OnToggleClicked()
        {
            // Turning it off hides the panel at once and forgets the shown card, so turning it
            // back on rebuilds and remeasures.
            CardStatPreview.Enabled.Value = !CardStatPreview.Enabled.Value;
            if (!CardStatPreview.Enabled.Value)
            {
                HideNow();
                ForgetShown();
            }
            // Refreshed with hover on, since the pointer is over the button when it is clicked.
            RefreshToggle(true);
        }

        private void RefreshToggle(bool hover)
        {
            if (toggleGO == null) return;
            var on = CardStatPreview.Enabled.Value;
            toggleText.color = on ? TextMain : Muted;
            // Border alpha: on 0.18, or 0.35 hovered; off 0.08, or 0.22 hovered.
            toggleBorder.color = on
                ? new Color(1f, 1f, 1f, hover ? 0.35f : 0.18f)
                : new Color(1f, 1f, 1f, hover ? 0.22f : 0.08f);
            toggleFill.color = on ? FillColor : new Color(FillColor.r, FillColor.g, FillColor.b, 0.7f);
            toggleHint.text = on ? "Hide stat preview" : "Show stat preview";
        }

        private void DestroyToggle()
        {
            // Clearing every reference lets EnsureToggle rebuild the button on the next pick.
            if (toggleGO != null) Destroy(toggleGO);
            toggleGO = null;
            toggleBorder = toggleFill = null;
            toggleText = toggleHint = null;

            if (ownEventSystem != null) Destroy(ownEventSystem);
            ownEventSystem = null;
        }

        // A sample panel, centered on screen for five seconds.
        internal void ShowDemo()
        {
            EnsureUI();
            var r = result;
            r.Rows.Clear();
            r.CardName = "EXAMPLE CARD";
            r.AnyEstimated = true;
            for (var i = 0; i < StatDefs.Count; i++)
            {
                r.Before[i] = float.NaN;
                r.After[i] = float.NaN;
                r.Estimated[i] = false;
            }
            void Add(StatId id, float b, float a, bool est = false)
            {
                r.Before[(int)id] = b;
                r.After[(int)id] = a;
                r.Estimated[(int)id] = est;
                r.Rows.Add(id);
            }
            Add(StatId.Damage, 55f, 82f);
            Add(StatId.AttackSpeed, 0.3f, 0.45f);
            Add(StatId.Reload, 2f, 1.5f, true);
            Add(StatId.Ammo, 3f, 5f);
            Add(StatId.BlockCooldown, 4f, 3.6f);
            Add(StatId.Thorns, 0f, 20f, true);
            ForgetShown();
            Fill(r);
            // Tick shows the demo only while no card is highlighted.
            demoUntil = Time.unscaledTime + 5f;
        }

        // ---------- UI construction ----------

        private void EnsureUI()
        {
            // panel doubles as the "already built" flag.
            if (panel != null) return;
            if (UIKit.Font == null) UIKit.Font = FindFont(false);
            if (UIKit.BoldFont == null) UIKit.BoldFont = FindFont(true);
            var probe = UIKit.Font ?? UIKit.BoldFont;
            // If the glyph check throws, the plain ">" stays.
            try
            {
                if (probe != null && probe.HasCharacter('→'))
                    arrow = "→";
            }
            catch { }

            canvasGO = new GameObject("CardStatPreview Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            var canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 28000 draws this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 28000;
            var scaler = canvasGO.GetComponent<CanvasScaler>();
            // All sizes and offsets in this file are in units of the 1920×1080 reference, scaled
            // with the screen by a half-width, half-height match.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGO.AddComponent<GraphicRaycaster>();   // lets the toggle button receive clicks
            // Survives scene loads; removed only in OnDestroy.
            DontDestroyOnLoad(canvasGO);
            canvasRT = (RectTransform)canvasGO.transform;

            var border = UIKit.Box(canvasGO.transform, BorderColor, 14, "Panel");
            panel = border.rectTransform;
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            // The CanvasGroup drives the fades and keeps the panel from taking clicks.
            group = border.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;

            // 1px padding: the border shows as a thin ring around the fill.
            UIKit.HL(border, 0f, 1, 1, 1, 1, TextAnchor.UpperLeft, true, true);

            // The border sizes itself to its content's preferred width and height.
            var fitter = border.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var fill = UIKit.Box(border.transform, FillColor, 13, "Inner");
            UIKit.VL(fill, 5f, 16, 16, 12, 13, TextAnchor.UpperLeft, true, false);
            UIKit.LE(fill, PanelWidth, PanelWidth, 0f, -1f, -1f, -1f);

            title = UIKit.Text(fill.transform, "", 16f, TextMain, FontStyles.Bold, TextAlignmentOptions.Left, "Title");
            title.characterSpacing = 3f;
            UIKit.LE(title, -1f, -1f, -1f, 22f, 22f);
            var divider = UIKit.Box(fill.transform, Divider, 0, "Divider");
            UIKit.LE(divider, -1f, -1f, -1f, 1f, 1f);
            // One row per stat, so any result fits; Fill hides the unused ones.
            for (var i = 0; i < StatDefs.Count; i++)
                rows.Add(MakeRow(fill.transform));
            empty = UIKit.Text(fill.transform, "No direct stat changes", 15f, Muted, FontStyles.Normal, TextAlignmentOptions.Left, "Empty");
            UIKit.LE(empty, -1f, -1f, -1f, 24f, 24f);
            foot = UIKit.Text(fill.transform, "~ estimated from the card's text", 12f, Muted, FontStyles.Normal, TextAlignmentOptions.Left, "Foot");
            UIKit.LE(foot, -1f, -1f, -1f, 18f, 18f);

            // Stays hidden until Tick decides to show it.
            panel.gameObject.SetActive(false);
        }

        private Row MakeRow(Transform parent)
        {
            // Equal gaps between all four columns (name, before, arrow, after).
            var root = UIKit.Rect(parent, "Row");
            UIKit.HL(root, ColGap, 0, 0, 0, 0, TextAnchor.MiddleLeft, false, false);
            UIKit.LE(root, -1f, -1f, -1f, 24f, 24f);
            var row = new Row { Go = root.gameObject };
            // Same widths as in PanelWidth, so every row's columns line up; each row starts
            // inactive until Fill uses it.
            row.Name = Cell(root, 15f, Muted, FontStyles.Normal, TextAlignmentOptions.Left, NameWidth, "Name");
            row.Before = Cell(root, 15f, Dim, FontStyles.Normal, TextAlignmentOptions.Right, BeforeWidth, "Before");
            row.Arrow = Cell(root, 14f, Muted, FontStyles.Normal, TextAlignmentOptions.Center, ArrowWidth, "Arrow");
            row.After = Cell(root, 16f, TextMain, FontStyles.Bold, TextAlignmentOptions.Left, AfterWidth, "After");
            root.gameObject.SetActive(false);
            return row;
        }

        private static TextMeshProUGUI Cell(Transform parent, float size, Color color, FontStyles style, TextAlignmentOptions align, float width, string name)
        {
            var t = UIKit.Text(parent, "", size, color, style, align, name);
            t.overflowMode = TextOverflowModes.Overflow;
            // Long values shrink to fit the fixed column.
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            // Auto-sizing ranges from the given size down to 70% of it: a 15 size can shrink to
            // 10.5.
            t.fontSizeMin = size * 0.7f;
            UIKit.LE(t, width, width, 0f, -1f, -1f, -1f);
            return t;
        }

        // The game's loaded Gravity fonts first, then LiberationSans, then TMP's default.
        private static TMP_FontAsset FindFont(bool bold)
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                // Bold requests try the bold face first; regular ones try the book face first.
                var names = bold
                    ? new[] { "Gravity-Bold SDF", "Gravity-Regular SDF", "Gravity-Book SDF" }
                    : new[] { "Gravity-Book SDF", "Gravity-Regular SDF", "Gravity-Bold SDF" };
                foreach (var name in names)
                {
                    var f = all.FirstOrDefault(a => a != null && a.name == name);
                    if (f != null) return f;
                }
                var lib = all.FirstOrDefault(a => a != null && a.name == "LiberationSans SDF");
                if (lib != null) return lib;
            }
            catch { }
            try
            {
                // Last resort; if this also throws, null is returned and the UI is built with
                // whatever font the text components default to.
                return TMP_Settings.defaultFontAsset;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// References to one row's object and its four column texts, filled by MakeRow and Fill.
        /// </summary>
        private sealed class Row
        {
            public GameObject Go;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Before;
            public TextMeshProUGUI Arrow;
            public TextMeshProUGUI After;
        }

        /// <summary>
        /// Forwards left clicks to Clicked and pointer enter and exit to Hover; exceptions from
        /// Clicked are logged as warnings, those from Hover are dropped.
        /// </summary>
        private sealed class ToggleButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            internal Action Clicked;
            internal Action<bool> Hover;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                try
                {
                    Clicked?.Invoke();
                }
                catch (Exception ex)
                {
                    CardStatPreview.Log.LogWarning(ex.Message);
                }
            }

            public void OnPointerEnter(PointerEventData e)
            {
                try { Hover?.Invoke(true); } catch { }
            }

            public void OnPointerExit(PointerEventData e)
            {
                try { Hover?.Invoke(false); } catch { }
            }
        }
    }
}
